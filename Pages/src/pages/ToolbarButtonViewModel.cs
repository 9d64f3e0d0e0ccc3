/*
 * View model for a toolbar button that calls a Python function named by a string. The function is
 * looked up in the device's IronPython scope. The primary constructor only stores the name, so the
 * button counts as unassigned until ToolbarFunction is set. While unassigned, Background shows
 * yellow and ToolTip explains the missing function. A click runs the function on a worker thread
 * under the UI lock. PressToolbarButton runs it on the caller's thread. Both use the device's
 * IsPythonActive flag so that only one Python update runs at a time.
 */
#nullable enable

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Pages;

public class ToolbarButtonViewModel(Device device, string label, string function, int index, bool isHidden = false) : IDisposable
{
	private readonly Device ParentDevice = device;
	private readonly int index = index;

	//constructor fields:
	public string Label { get; init; } = label;

	// mutable fields:
	private bool _isVisible = !isHidden;

	private bool _tbFuncAssigned = false; // default: not assigned
	private string _tbFuncString = function;
	private dynamic? _tbFuncObject = null;

	/// <summary>
	/// Freezing makes the shared brush read-only, so every instance and thread can use it.
	/// </summary>
	private static readonly SolidColorBrush noFuncBrush;
	static ToolbarButtonViewModel()
	{
		noFuncBrush = new SolidColorBrush(Colors.Yellow);
		noFuncBrush.Freeze();
	}

	public bool IsVisible {
		get => _isVisible;
		set {
			// Raises the event only on a real change, carrying the device, the button index and
			// the new Visibility.
			if (value != _isVisible)
			{
				_isVisible = value;
				// force update
				PropertyChanged?.Invoke(this, new ToolbarEventArgs(ParentDevice, index, Visibility));
			}
		}
	}


	public event EventHandler<ToolbarEventArgs>? PropertyChanged;

	public string ToolbarFunction {
		get => _tbFuncString;
		set {
			// The button is assigned only when the name is not blank, the lookup succeeds and it
			// yields a non-null object. For a blank name the lookup is skipped.
			_tbFuncAssigned =
				!string.IsNullOrWhiteSpace(value)
				&& IronPythonManager.TryGetVariable(value, ParentDevice, out _tbFuncObject)
				&& _tbFuncObject != null;
			_tbFuncString = value;
			// No event is raised when resolution fails.
			if (_tbFuncAssigned)
			{
				// force update
				PropertyChanged?.Invoke(this, new ToolbarEventArgs(ParentDevice, index, Visibility));
			}
		}
	}

	public Visibility Visibility {
		get {
			if (!_isVisible)
				return Visibility.Collapsed;
			else
				return Visibility.Visible;
		}
	}

	public SolidColorBrush? Background {
		get {
			if (!_tbFuncAssigned)
				return noFuncBrush;
			else
				return null;
		}
	}

	public string? ToolTip {
		get {
			if (!_tbFuncAssigned)
				return $"Toolbar function \"{_tbFuncString}\" not found in python scope (did you remember to put it in __init__.py?)";
			else
				return null;
		}
	}

	/// <summary>
	/// Unassigned buttons raise error 6000 instead of running. Other clicks queue on
	/// StateMachine.UILock, and Task.Run keeps the Python call off the UI thread.
	/// </summary>
	public async void ToolbarButton_Click(object sender, RoutedEventArgs e)
	{
		if (!_tbFuncAssigned)
		{
			ErrorHandling.RaiseError(6000, $"No function is assigned to toolbar button with label \"{Label}\" (function string: \"{_tbFuncString}\").");
			return;
		}

		using (await StateMachine.UILock.LockAsync())
		{
			await Task.Run(() =>
			{
				// If another Python update is running, this raises error 7001 instead of running
				// the function.
				if (ParentDevice.IsPythonActive)
				{
					ErrorHandling.RaiseError(7001, $"Attempted to run function for toolbar button with label \"{Label}\" (function string: \"{_tbFuncString}\") while another python update was in progress.");
					return;
				}
				else
				{
					// Saves the prior flag so the finally block can restore it even when the
					// function throws.
					bool wasActive = ParentDevice.IsPythonActive;
					ParentDevice.IsPythonActive = true;
					try
					{
						// do work here
						_tbFuncObject();
					}
					catch (Exception exc)
					{
						IronPythonManager.HandleException(exc);
					}
					finally
					{
						// make sure the build log is immediately updated after python code runs
						Application.Current.Dispatcher.Invoke(static () => { }, System.Windows.Threading.DispatcherPriority.Background);
						// The empty delegate at Background priority returns only after the
						// dispatcher has handled its higher-priority queued work.
						ParentDevice.IsPythonActive = wasActive;
					}
				}
			});
		}
	}

	/// <summary>
	/// Synchronous variant for callers already off the UI lock. It throws TICSProException when
	/// Python is busy instead of raising an error code.
	/// </summary>
	public void PressToolbarButton()
	{
		if (ParentDevice.IsPythonActive)
		{
			throw new TICSProException($"Attempted to run function for toolbar button with label \"{Label}\" (function string: \"{_tbFuncString}\") while another python update was in progress.", ExceptionSeverity.Unknown);
		}
		else
		{
			bool wasActive = ParentDevice.IsPythonActive;
			ParentDevice.IsPythonActive = true;
			try
			{
				// do work here
				_tbFuncObject();
			}
			catch (Exception exc)
			{
				IronPythonManager.HandleException(exc);
			}
			finally
			{
				// make sure the build log is immediately updated after python code runs
				Application.Current.Dispatcher.Invoke(static () => { }, System.Windows.Threading.DispatcherPriority.Background);
				ParentDevice.IsPythonActive = wasActive;
			}
		}
	}

	#region IDisposable
	private bool _disposed;
	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}

	// This code added to correctly implement the disposable pattern.
	protected virtual void Dispose(bool disposing)
	{
		if (_disposed)
			return;
		if (disposing)
		{
			// Clearing these leaves the button unassigned, so later clicks raise error 6000 and
			// Background shows yellow.
			_tbFuncAssigned = false;
			_tbFuncString = string.Empty;
			_tbFuncObject = null;
		}

		_disposed = true;
	}
	#endregion
} // ToolbarButtonViewModel
