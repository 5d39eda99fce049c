/*
 * Event data carrying an integer Value that only this class can set.
 */
using System;

namespace TWAINClient
{
    public class GrabberConfigEventArgs : EventArgs
    {
        #region Property
        public int Value { get; private set; }
        #endregion
    }
}
