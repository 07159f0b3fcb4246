namespace Cymevo.Licensing.Windows
{
    public enum DpapiScope
    {
        /// <summary>Only the current Windows account can decrypt.</summary>
        CurrentUser,

        /// <summary>Any account on this machine can decrypt.</summary>
        LocalMachine
    }
}
