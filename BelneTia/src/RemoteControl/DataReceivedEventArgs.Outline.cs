/*
 * Event data that carries received values as a list of integers.
 */
using System;
using System.Collections.Generic;

namespace BelneTia.RemoteControl
{
    public class DataReceivedEventArgs : EventArgs
    {
        public List<int> ReceivedValues { get; }
    }
}
