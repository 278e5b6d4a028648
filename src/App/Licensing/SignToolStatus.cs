namespace App.Licensing
{
    /// <summary>
    /// What SignToolLocator.Resolve found: the data root it chose and which signing tool copies
    /// are ready under it.
    /// </summary>
    internal class SignToolStatus
    {
        public string Root;
        public bool UsedAppData;
        public string Detail;
        public bool X64Ready;
        public bool X86Ready;

        /// <summary>
        /// Found when at least one of the two tool copies is ready.
        /// </summary>
        public bool Found
        {
            get
            {
                return X64Ready || X86Ready;
            }
        }
    }
}
