using GalriVia;
using System;
using System.Text;

namespace GalriVia
{
    public class Network
    {
        /// <summary>
        /// NetworkPing:是否可ping
        /// </summary>
        /// <returns></returns>
        public static bool NetworkPing(string ipAddress)
        {
            bool result = false;
            System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();
            System.Net.NetworkInformation.PingOptions options = new System.Net.NetworkInformation.PingOptions();
            options.DontFragment = true;
            string data = "";
            byte[] buffer = Encoding.UTF8.GetBytes(data);
            int timeout = 120;
            try
            {
                System.Net.NetworkInformation.PingReply reply = pingSender.Send(ipAddress, timeout, buffer, options);
                string pingStatus = "";
                pingStatus = reply.Status.ToString();
                if (pingStatus.Equals(Encrypt.TEXT("Success")))
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            catch (Exception)
            {
                result = false;
            }
            pingSender.Dispose();
            return result;
        }

    }
}
