namespace SaveToJaldaLin.Headless.Setup.ViewModels
{

    /// <summary>
    /// Windows Service credential types enumeration
    /// </summary>
    public enum ServiceCredentialsType
    {
        /// <summary>
        /// Use built-in, local system account ("run as system")
        /// </summary>
        LocalSystemAccount,

        /// <summary>
        /// Log on as built-in, local service account ("run as local service")
        /// </summary>
        LocalServiceAccount,

        /// <summary>
        /// Log on as built-in, network service account ("run as network service")
        /// </summary>
        NetworkServiceAccount,

        /// <summary>
        /// Log on as user account
        /// </summary>
        UserAccount,
    }
}
