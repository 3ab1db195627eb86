using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Symerex.Web
{
    /// <summary>
    /// Both the constructor and the getter copy the array, but the RestTrack objects inside are
    /// shared with every copy.
    /// </summary>
    public class QueueChangedEventArgs : EventArgs
    {
        private RestTrack[] _Queue;

        public RestTrack[] Queue
        {
            // Let's *really* make sure that everybody has their own copy of that list.
            get { return this._Queue?.ToArray(); }
            private set { this._Queue = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QueueChangedEventArgs"/> class using the specified queue.
        /// </summary>
        /// <param name="queue">The queue.</param>
        public QueueChangedEventArgs(IEnumerable<RestTrack> queue)
        {
            Contract.Requires<ArgumentNullException>(queue != null);

            // Copies the input so later changes to the caller's sequence do not show here.
            this.Queue = queue.ToArray();
        }
    }
}
