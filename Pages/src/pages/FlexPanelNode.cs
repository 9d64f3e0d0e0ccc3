/*
 * A graph node for a panel nested inside others, keyed by file name. Cycle runs a depth-first
 * search for a file name that repeats along the current path. Nodes that are fully explored are
 * marked Visited, and nothing here clears the flag, so later searches skip them.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pages
{

    public class FlexPanelNode
    {
        public string UniqueID;
        public string FileName;
        public bool Visited;
        public readonly HashSet<FlexPanelNode> Children;

        public FlexPanelNode(string fileName, string uniqueID)
        {
            UniqueID = uniqueID;
            FileName = fileName;
            Children = [];
        }

        public void Add(FlexPanelNode childNode)
        {
            Children.Add(childNode);
        }

        /// <summary>
        /// Returns the cycle from the first repeat onward; for example, path A, B followed by a
        /// node named like A returns A, B, A. Returns null when there is none. Nodes are matched by
        /// FileName, not by reference.
        /// </summary>
        public List<FlexPanelNode> Cycle(List<FlexPanelNode> path = null)
        {
            path ??= [];
            int cycleStartIndex = path.FindIndex(x => x.FileName == FileName);
            path.Add(this);
            if (cycleStartIndex >= 0)
            {
                return path.Skip(cycleStartIndex).ToList();
            }

            foreach (FlexPanelNode child in Children.Where(x => !x.Visited))
            {
                // A node listing itself as a child is reported as a one-element cycle.
                if (child == this)
                {
                    return [this];
                }

                List<FlexPanelNode> childPath = child.Cycle(path);
                if (childPath != null)
                {
                    return childPath;
                }
            }
            // Backtracks so the shared path list holds only the current branch.
            path.RemoveAt(path.Count - 1);
            Visited = true;
            return null;
        }
    }
}
