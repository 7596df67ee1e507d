/*
 * Defines the received-event delegate and a holder that raises it with a new ReceiveEventArgs,
 * doing nothing when no handler is attached.
 */
namespace SocketCommunication
{
    public delegate void ReceivedEvent(object obj, ReceiveEventArgs e); //델리게이트는 레퍼런스 타입 ,이벤트 인수형과 이벤트 핸들러를 정의
    public class ReceiveEventHandler
    {
        public event ReceivedEvent ReceiveEvent;

        public virtual void OnReceived(StateObject so)
        {
            if (ReceiveEvent != null)
            {
                ReceiveEvent(this, new ReceiveEventArgs(so));
            }
        }
    }
}
