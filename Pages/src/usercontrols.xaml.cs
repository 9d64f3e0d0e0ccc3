/*
 * Builds a per-device WPF page that lists the device's mapped fields as master groups of frames of
 * field view models, which UserControlFieldReference.Add collects. A static dictionary maps each
 * device to its page, and disposing the page removes that entry and detaches the item source. The
 * page can expand or collapse every group's Expander, lay itself out against its parent grid, and
 * pass mouse-enter events to a shared description handler after a short delay.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Pages;

public partial class UserControls : UserControl, IDisposable
{
	/// <summary>
	/// One page per device; the constructor adds the entry and Dispose removes it.
	/// </summary>
	internal static readonly Dictionary<Device, UserControls> Pages = [];

	internal static EventHandler OnUpdateDescription;

	private Device ParentDevice;
	private bool _disposed = false;

	public UserControls(Device device) : base()
	{
		InitializeComponent();
		ParentDevice = device;
		// Hyphens become underscores because WPF element names must be valid identifiers, so
		// device "a-b" gives "a_b___USERCONTROLS__".
		Name = device.Name.Replace('-', '_') + "___USERCONTROLS__";
		masterGroups.ItemsSource = device.UCFR.MasterGroups;
		Pages[device] = this;
	}

	public static void CreateUserControlsPageForDevice(Device device)
	{
		Pages[device] = new UserControls(device);
	}

	private void CollapseAll_Click(object sender, RoutedEventArgs e)
	{
		ExpandOrCollapseAll(false);
	}

	private void ExpandAll_Click(object sender, RoutedEventArgs e)
	{
		ExpandOrCollapseAll(true);
	}

	private void ExpandOrCollapseAll(bool isExpanded)
	{
		for (int i = 0; i < masterGroups.Items.Count; i++)
		{
			var container = masterGroups.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
			for (int j = 0; j < VisualTreeHelper.GetChildrenCount(container); j++)
			{
				var child = VisualTreeHelper.GetChild(container, j);
				if (child != null && child is Expander iExpander)
				{
					iExpander.IsExpanded = isExpanded;
					// Only the first Expander among the container's direct children is set; nested
					// ones are left alone.
					break;
				}
			}
		}
	}

	/// <summary>
	/// Forces layout at once: measures unconstrained, arranges to the parent grid's third column
	/// width and full height, expands every group, then lays out again so the expanded content is
	/// sized. The parent must be a Grid with at least three columns, or the cast or the index
	/// throws.
	/// </summary>
	internal void Bake()
	{
		Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
		var grid = (Grid)this.Parent;
		Arrange(new Rect(new Size(grid.ColumnDefinitions[2].ActualWidth, grid.ActualHeight)));
		ExpandOrCollapseAll(true);
		Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
		Arrange(new Rect(new Size(grid.ColumnDefinitions[2].ActualWidth, grid.ActualHeight)));
	}

	// mouseline events for giving descriptions of features when user hovers over them
	private void UserControl_MouseEnter(object sender, MouseEventArgs e)
	{
		if (OnUpdateDescription != null)
		{
			// Reports the hover after the default 250 ms rather than at once.
			DelayedEvent.DelayedEventManager.DelayEvent(() => {
				OnUpdateDescription(sender, e);
			});
		}
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	// The bulk of the clean-up code is implemented in Dispose(bool)
	protected virtual void Dispose(bool disposing)
	{
		// Repeat calls do nothing once disposed.
		if (_disposed)
			return;

		if (disposing)
		{
			Pages.Remove(ParentDevice);
			ParentDevice = null;
			masterGroups.ItemsSource = null;
		}

		_disposed = true;
	}
}

public class MasterGroup
{
	public MasterGroup(string mglabel)
	{
		MasterGroupLabel = mglabel;
		Frames = new();
	}
	public string MasterGroupLabel { get; init; }
	public List<FrameGroup> Frames { get; private set; }
}

public class FrameGroup
{
	public FrameGroup(string framelabel)
	{
		FrameLabel = framelabel;
		Fields = new();
	}
	public string FrameLabel { get; init; }
	public List<FieldViewModel> Fields { get; private set; }
}

public class UserControlFieldReference : IDisposable
{

	private bool _disposed = false;

	public readonly List<MasterGroup> MasterGroups = new();
	private readonly Dictionary<string, int> mgPtrs = new();
	private readonly Dictionary<string, int> framePtrs = new();

	/// <summary>
	/// Files a field under its master group and frame, creating either on first use; indices follow
	/// insertion order, so the first group name gets 0 and a second gets 1.
	/// </summary>
	public void Add(IMappedField field, string mgName, string frameName)
	{
		if (!mgPtrs.TryGetValue(mgName, out int mgPtr))
		{
			mgPtr = mgPtrs.Count;
			mgPtrs.Add(mgName, mgPtr);
			MasterGroups.Add(new MasterGroup(mgName));
		}

		var mg = MasterGroups[mgPtr];
		// Frame indices are kept per master group, keyed by both names joined.
		var framekey = mgName + frameName;
		if (!framePtrs.TryGetValue(framekey, out int framePtr))
		{
			framePtr = mg.Frames.Count;
			framePtrs.Add(framekey, framePtr);
			mg.Frames.Add(new FrameGroup(frameName));
		}

		mg.Frames[framePtr].Fields.Add(new FieldViewModel(field));
	}

	// The bulk of the implementation is managing the lifetime of the objects
	// content objects, which need a Dispose
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
		if (_disposed)
			return;

		if (disposing)
		{
			// Disposes every field view model before emptying the lists and index maps.
			foreach (var mg in MasterGroups)
			{
				foreach (var frame in mg.Frames)
				{
					foreach (var field in frame.Fields)
					{
						field.Dispose();
					}
					frame.Fields.Clear();
				}
				mg.Frames.Clear();
			}
			MasterGroups.Clear();
			mgPtrs.Clear();
			framePtrs.Clear();
		}

		_disposed = true;
	}

}
