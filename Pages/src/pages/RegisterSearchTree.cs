/*
 * Builds a balanced binary tree over the span array, each node taking the middle element of its
 * subrange, and answers address lookups through the root node, where index -1 means no match.
 */
namespace Pages
{
	internal class RegisterSearchTree<T> where T : class, IDefinesRegisterSpan
	{
		internal readonly T[] data;
		private readonly RegisterSpan root;

		internal RegisterSearchTree(T[] spanData)
		{
			this.data = spanData;
			// An empty array yields no tree, so a node spanning all addresses with index -1 makes
			// every search return null.
			this.root = CreateTree(0, this.data.Length - 1) ?? new RegisterSpan(0, uint.MaxValue, -1, null!, null!);
		}

		internal T SearchTree(uint address)
		{
			int index = this.root.GetIndex(address);
			return index != -1 ? this.data[index] : null!;
		}

		private RegisterSpan CreateTree(int startPtr, int stopPtr)
		{
			if (startPtr > stopPtr)
				return null!;

			// Midpoint rounds down: range 0..1 picks 0, leaving 1 as the right child.
			int index = ((stopPtr - startPtr) >> 1) + startPtr;

			return startPtr == stopPtr
				? new RegisterSpan(this.data[index].StartAddress, this.data[index].StopAddress, index, null!, null!)
				: startPtr == index
							? new RegisterSpan(this.data[index].StartAddress, this.data[index].StopAddress, index, null!, CreateTree(stopPtr, stopPtr))
							: stopPtr == index
										? new RegisterSpan(this.data[index].StartAddress, this.data[index].StopAddress, index, CreateTree(startPtr, startPtr), null!)
										: new RegisterSpan(this.data[index].StartAddress, this.data[index].StopAddress, index, CreateTree(startPtr, index - 1), CreateTree(index + 1, stopPtr));
		}
	}
}
