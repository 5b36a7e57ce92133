using System;

namespace Plugin.App.Models.Configs
{
    public class IikoWaiterServerConfig
    {
        public bool Enabled { get; set; }
        public string Host { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 8888;
        public bool CreateUrlReservationsAutomatically { get; set; } = true;
        public Guid DepositPaymentTypeId { get; set; } = Guid.Empty;
    }
}
