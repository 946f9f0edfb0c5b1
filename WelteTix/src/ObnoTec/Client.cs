/*
 * One connected ObnoTec installation, as the server window lists it: where it connects from, when,
 * and which user logged in over it.
 */
using System;
using System.Net.Sockets;

namespace ObnoTec
{
    public class Client : NotifyPropertyChanged
    {
        private string login;

        internal TcpClient TcpClient { get; }

        public string Address { get; }

        public DateTime ConnectedAt { get; }

        public string Login
        {
            get { return login; }
            internal set { SetField(ref login, value, nameof(Login)); }
        }

        internal Client(TcpClient tcpClient)
        {
            TcpClient = tcpClient;
            Address = tcpClient.Client.RemoteEndPoint.ToString();
            ConnectedAt = DateTime.Now;
        }

        public override string ToString()
        {
            return Login == null ? Address : Address + " (" + Login + ")";
        }
    }
}
