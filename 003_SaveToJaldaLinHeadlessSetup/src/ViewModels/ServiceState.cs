namespace SaveToJaldaLin.Headless.Setup.ViewModels
{
    /// <summary>
    /// State values enumeration.
    /// </summary>
    public enum ServiceState
    {
        /// <summary>
        /// In not installed state.
        /// </summary>
        NotInstalled,

        /// <summary>
        /// In stopped state.
        /// </summary>
        Stopped,

        /// <summary>
        /// In running state.
        /// </summary>
        Running,

        /// <summary>
        /// In state transition
        /// </summary>
        StateTransition
    }
}
