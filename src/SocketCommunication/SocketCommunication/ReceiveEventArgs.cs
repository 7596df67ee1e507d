/*
 * Wraps the StateObject of one completed read for handlers of the received-event.
 */
using System;

namespace SocketCommunication
{
    public class ReceiveEventArgs : EventArgs
    {
        public StateObject stateobject { get; private set; }

        public ReceiveEventArgs(StateObject stateobject)
        {
            this.stateobject = stateobject;
        }
    }
}
