/*
 * Calls an action once after a delay through a one-shot DispatcherTimer that unhooks, stops and
 * drops itself first.
 */
using System.Windows.Threading;

namespace Pages.DelayedEvent;

public static class DelayedEventManager
{

	/// <summary>
	/// Holds each pending timer until its tick handler removes it.
	/// </summary>
	private static readonly List<DispatcherTimer> timers = new();

	public static void DelayEvent(Action a, int delay_ms = 250)
	{
		var timer = new DispatcherTimer();
		timers.Add(timer);
		EventHandler handler = null;
		handler = (sender, e) =>
		{
			timer.Tick -= handler;
			timer.Stop();
			timers.Remove(timer);

			a();
		};
		timer.Tick += handler;
		timer.Interval = TimeSpan.FromMilliseconds(delay_ms);
		timer.Start();
	}

}
