/*
 * Holds a name, label and control message for a reference on a page, along with a list of
 * rectangles. Dispose clears the list and nulls the references, and a second call does nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Pages
{
    public class PageReference : IDisposable
    {
        /// <summary>
        /// Only the reference is readonly: the list starts empty and callers add rectangles to it.
        /// </summary>
        public readonly List<Rect> Coords;
        private bool _disposed = false;

        public PageReference(string name, string label, ControlMessage ctrl)
        {
            Name = name;
            Label = label;
            Control = ctrl;
            Coords = [];
        }

        public string Name { get; private set; }
        public string Label { get; private set; }
        public ControlMessage Control { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                Coords.Clear();
                Control = null!;
                Label = null!;
                Name = null!;
            }

            _disposed = true;
        }
    }
}
