using System;
using System.ServiceModel;

namespace jalvaRio.Data.IPC
{
    /// <summary>
    /// The window's side of the IPC: a channel to the service's Server endpoint.
    /// </summary>
    public class Client : IDisposable
    {
        private ChannelFactory<IControl> m_Factory = null;
        private IControl m_Channel = null;

        public IControl Control
        {
            get { return m_Channel; }
        }

        public void Connect()
        {
            m_Factory = new ChannelFactory<IControl>(Server.CreateBinding(), new EndpointAddress(Server.IPCBaseAddress + "/Control"));
            m_Channel = m_Factory.CreateChannel();
            ((IClientChannel)m_Channel).Open();
        }

        /// <summary>
        /// Closes channel and factory; a faulted one, or one that fails to close, is aborted, so a
        /// failed call can be followed by Close or Dispose.
        /// </summary>
        public void Close()
        {
            CloseOrAbort((ICommunicationObject)m_Channel);
            CloseOrAbort(m_Factory);
            m_Channel = null;
            m_Factory = null;
        }

        public void Dispose()
        {
            Close();
        }

        private static void CloseOrAbort(ICommunicationObject communicationObject)
        {
            if (communicationObject == null)
            {
                return;
            }
            if (communicationObject.State == CommunicationState.Faulted)
            {
                communicationObject.Abort();
            }
            else
            {
                try
                {
                    communicationObject.Close();
                }
                catch (Exception)
                {
                    communicationObject.Abort();
                }
            }
        }
    }
}
