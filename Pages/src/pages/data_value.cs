using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Threading;

namespace Pages;

/// <summary>Args class for BeforeValueUpdate and AfterValueUpdate from DV interface</summary>
public class DVUpdateEventArgs<T> : EventArgs
{
    public T? OldData { get; init; }
    public T? NewData { get; init; }
    public bool IsDifferent { get; init; }
}

/// <summary>The DV interface defines a "data value" object that python can access by name.
/// A DV is an object that synchronizes UI values with internal memory values.</summary>
public class DV2 : IDV2, IDisposable
{
    private bool disposedValue;

    public DV2(Device device, string name, string description, bool isStateStored = false)
    {
        Device = device;
        Name = name;
        Description = description;
        Subscribers = new List<IDV2>();
        UIControls = new List<ControlMessage>();
        IsStateStored = isStateStored;
    }

    public Device Device { get; init; }

    public string Name { get; init; }

    public string Description { get; init; }

    public List<IDV2> Subscribers { get; init; }

    public List<ControlMessage> UIControls { get; init; }

    public Type? Type => null;

    public bool IsStateStored { get; init; }

    /// <summary>Serializes the value of a DV to a string.</summary>
    public virtual string Serialize() => throw new NotImplementedException();

    /// <summary>Parses a string for a value and stores it in memory managed by
    /// this object.</summary>
    ///
    /// <returns>True if data was updated.</returns>
    public virtual bool Deserialize(string a) => throw new NotImplementedException();

    public virtual bool Validate(string a) => throw new NotImplementedException();

    public string? GetCtrlPath(object ctrl)
    {
        foreach (ControlMessage control in UIControls)
        {
            // Object reference comparison. The first matching control wins, and null is returned
            // when none matches.
            if (control.ControlInstance == ctrl)
                return control.ControlPath;
        }

        return null;
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                // Subscribers are only removed, not disposed, while each owned control is disposed
                // before the list is cleared.
                Subscribers.Clear();
                foreach (ControlMessage control in UIControls)
                {
                    control.Dispose();
                }

                UIControls.Clear();
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}

/// <summary>This data type is for providing python scripts control over the GUI.
/// This data type provides no implicit connection between a profile file and the
/// device's runtime state. In other words, this data type does not retain memory
/// or remember its state.</summary>
public class DVControl : DV2
{
    public DVControl(Device device, string name, string description) : base(device, name, description)
    {
    }

    public void Update()
    {
        if (Device.IsPythonUIActive)
        {
            throw new TICSProException($"Cannot call {Name}.Update() during a python UpdateUI function! Only call {Name}.Update() during a python Update function.", ExceptionSeverity.Unknown);
        }

        // Queues this DV for Update, then queues UpdateUI for it and for every subscriber, so
        // dependent displays refresh too.
        Device.MarkForPythonUpdate(this);

        Device.MarkForPythonUpdateUI(this);
        foreach (IDV2 item in Subscribers)
        {
            Device.MarkForPythonUpdateUI(item);
        }
    }
}

/// <summary>Manages the state of the general purpose IO pins provided by the
/// USB I/O Interface.</summary>
public class DVGPIO : DV2
{
    public DVGPIO(Device device, string name, string description, USBIO.GPIOState currentState, USBIO.GPIOMode currentMode) : base(device, name, description)
    {
    }

    public void SetDirection(USBIO.GPIOMode mode)
    {
        if (Device.IsPythonUIActive)
        {
            throw new TICSProException($"Cannot call {Name}.SetDirection() during a python UpdateUI function! Only call {Name}.SetDirection() during a python Update function.", ExceptionSeverity.Unknown);
        }

        Device.MarkForPythonUpdate(this);

        Device.MarkForPythonUpdateUI(this);
        foreach (IDV2 item in Subscribers)
        {
            Device.MarkForPythonUpdateUI(item);
        }
    }
}

public class DV2T<T> : DV2, IDV2<T>
{
    Action<IDV2<T>>? selfDestruct;
    protected T? _value;
    bool disposed = false;

    public event EventHandler<DVUpdateEventArgs<T>>? BeforeValueUpdate;

    public event EventHandler<DVUpdateEventArgs<T>>? AfterValueUpdate;

    public event EventHandler<DVUpdateEventArgs<T>>? AfterValueUpdateUI;

    /// <summary>
    /// Hides the base Type. Through a DV2 reference, Type yields null; through DV2T&lt;T&gt;, it
    /// yields typeof(T).
    /// </summary>
    public Type Type { get; init; }

    public DV2T(Device device, Action<IDV2<T>>? selfDestruct, string name, string description, bool isStateStored) : base(device, name, description, isStateStored)
    {
        this.selfDestruct = selfDestruct;
        Type = typeof(T);
    }

    protected void DoBeforeValueUpdate(DVUpdateEventArgs<T> evArgs)
    {
        BeforeValueUpdate?.Invoke(this, evArgs);
    }

    protected void DoAfterValueUpdate(DVUpdateEventArgs<T> evArgs)
    {
        // Queued on the WPF dispatcher at Send priority rather than invoked directly, so
        // AfterValueUpdateUI handlers run later on the UI thread, usually after AfterValueUpdate
        // handlers have returned. Both receive the same evArgs instance.
        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, () => AfterValueUpdateUI?.Invoke(this, evArgs));
        AfterValueUpdate?.Invoke(this, evArgs);
    }

    public T Value
    {
        [return: NotNull]
        get
        {
            // Read into a local so the null check and the return use the same value.
            T? result = _value;
            if (result is null)
            {
                throw new NullReferenceException(Name + ".Value cannot be null, but getter returned null.");
            }

            return result;
        }
        [param: DisallowNull]
        set
        {
            if (value is null)
            {
                throw new ArgumentNullException(nameof(value), Name + ".Value cannot be null.");
            }

            // Values may only change during a python Update pass, never during UpdateUI.
            if (Device.IsPythonUIActive)
            {
                throw new TICSProException($"Cannot set {Name}.Value during a python UpdateUI function! Only set {Name}.Value during a python Update function.", ExceptionSeverity.Unknown);
            }

            // IsDifferent is computed before _value is replaced, using T's default equality. On
            // the first set, the old value is default(T).
            DVUpdateEventArgs<T> evArgs = new() { OldData = _value, NewData = value, IsDifferent = !EqualityComparer<T>.Default.Equals(_value, value) };
            // Before handlers still see the old value in _value. If one throws, the value is left
            // unchanged and no After events fire.
            DoBeforeValueUpdate(evArgs);
            _value = value;
            DoAfterValueUpdate(evArgs);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                _value = default(T);
            }
            // Runs whether or not disposing is true. The disposed flag ensures it runs at most
            // once.
            selfDestruct?.Invoke(this);
            disposed = true;
        }

        // Called outside the guard. The base class keeps its own flag, so repeated Dispose calls
        // do no further work there.
        base.Dispose(disposing);
    }
}
