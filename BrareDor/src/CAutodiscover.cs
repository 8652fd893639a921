namespace PRINELOR
{
    class CAutodiscover
    {
        public CAutodiscover()
        {
        }

        public CAutodiscover(string DisplayName, string LegacyDN, string DeploymentId, string AccountType,
            string EwsUrl)
        {
            this.DisplayName = DisplayName;
            this.LegacyDN = LegacyDN;
            this.DeploymentId = DeploymentId;
            this.AccountType = AccountType;
            this.EwsUrl = EwsUrl;
        }

        public string DisplayName { get; set; }
        public string LegacyDN { get; set; }
        public string DeploymentId { get; set; }
        public string AccountType { get; set; }
        public string Server { get; set; }
        public string EwsUrl { get; set; }


    }
}
