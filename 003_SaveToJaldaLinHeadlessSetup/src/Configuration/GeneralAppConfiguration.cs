namespace SaveToJaldaLin.Headless.Setup.Configuration
{
    using System.Xml.Serialization;

    /// <summary>
    /// General application configuration.
    /// </summary>
    public class GeneralAppConfiguration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GeneralAppConfiguration"/> class.
        /// </summary>
        public GeneralAppConfiguration()
        {
        }
    }
}
