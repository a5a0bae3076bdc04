/*
 * Creates a hidden, zero-size native window and raises MessageReceived for each message whose
 * number was registered through AddListener. Every message, whether or not it was raised, still
 * goes on to default processing.
 */
namespace welreNex
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;

    public sealed class NativeWindowMessageHandler : NativeWindow
    {
        List<int> m_registeredMessages = new List<int>();
        public NativeWindowMessageHandler()
        {
            // The handle is created in the constructor, so the window can receive messages as soon
            // as the object exists.
            this.CreateHandle(new CreateParams { Height = 0, Width = 0 });
        }

        public event EventHandler<Message> MessageReceived;

        public void AddListener(int message)
        {
            // A duplicate registration is ignored, so one arrival raises the event only once.
            if (!m_registeredMessages.Contains(message))
            {
                m_registeredMessages.Add(message);
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m_registeredMessages.Contains(m.Msg))
            {
                this.OnMessageReceived(m);
            }
            base.WndProc(ref m);
        }

        private void OnMessageReceived(Message msg)
        {
            var handler = this.MessageReceived;
            if (handler != null)
            {
                handler(this, msg);
            }
        }
    }
}
