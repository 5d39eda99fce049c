/*
 * Immutable event data carrying one integer, fixed at construction and read through Value.
 */
using System;

namespace TWAINClient
{
    public class MiniSliderEventArgs : EventArgs
    {
        private int val;
        public MiniSliderEventArgs(int value)
        {
            this.val = value;
        }
        public int Value { get { return this.val; } }
    }
}
