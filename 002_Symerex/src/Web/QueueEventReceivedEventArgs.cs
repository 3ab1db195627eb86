/*
 * Event data for queue commands from the live connection: the base class carries only the
 * operation, and the volume subclass fixes the operation to ChangeVolume and adds a level that
 * must lie between 0.0 and 1.0 inclusive.
 */
using System;
using System.Diagnostics.Contracts;

namespace Symerex.Web
{
    public class QueueEventReceivedEventArgs : EventArgs
    {
        public QueueOperation Operation { get; private set; }

        public QueueEventReceivedEventArgs(QueueOperation operation)
        {
            this.Operation = operation;
        }
    }

    public class ChangeVolumeQueueEventReceivedArgs : QueueEventReceivedEventArgs
    {
        private double _Volume;

        /// <summary>
        /// Callers must range-check first, as the volume handler does; the setter contract rejects
        /// values such as 1.2.
        /// </summary>
        public ChangeVolumeQueueEventReceivedArgs(double volume)
            : base(QueueOperation.ChangeVolume)
        {
            this.Volume = volume;
        }

        public double Volume
        {
            get
            {
                Contract.Ensures(Contract.Result<double>() >= 0.0 && Contract.Result<double>() <= 1.0);

                return this._Volume;
            }
            private set
            {
                Contract.Requires(value >= 0.0 && value <= 1.0);

                this._Volume = value;
            }
        }

        [ContractInvariantMethod]
        private void ObjectInvariant()
        {
            // Keeps the stored volume within 0.0 to 1.0 for the object's whole lifetime.
            Contract.Invariant(this._Volume >= 0.0 && this._Volume <= 1.0);
        }
    }
}
