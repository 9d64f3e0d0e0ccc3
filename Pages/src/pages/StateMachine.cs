using Nito.AsyncEx;

namespace Pages {
	/// <summary>
	/// Stores global state shared between different windows of the application.
	/// </summary>
	public static class StateMachine {
		public static bool EngineeringMode => false;

		/// <summary>
		/// AsyncLock is not reentrant, so acquiring it again while already holding it deadlocks.
		/// </summary>
		private static readonly AsyncLock _lock = new AsyncLock();
		public static AsyncLock UILock => _lock;

		// Profile-dependent variables

		public static bool ProfileLoading { get; set; } = true;
		public static Profile? ActiveProfile { get; set; } = null;

	}
}
