

/*
 * Adds an extension method that turns a cache instance type into a fixed display name and logs an
 * error for any value it does not list.
 */
namespace elrevex.onguard
{
    using Milestone.DotNet.Logging;
    
    
    internal static class Extensions
    {
        /// <summary>
        /// A single logger shared by the class, created once at type initialisation.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(Extensions));
        
        /// <summary>
        /// Each listed enum member maps to its own name. A value outside the switch, such as an
        /// integer cast to the enum, is logged and returned as "Unknown" instead of throwing, so
        /// callers always get a string.
        /// </summary>
        public static string toString(this CacheMgr.TCacheInstanceType type)
        {
            switch(type)
            {
                case CacheMgr.TCacheInstanceType.CredentialHolder:
                    return "CredentialHolder";
                case CacheMgr.TCacheInstanceType.CardHolder:
                    return "CardHolder";
                case CacheMgr.TCacheInstanceType.Picture:
                    return "Picture";
                case CacheMgr.TCacheInstanceType.Badge:
                    return "Badge";
                    
                case CacheMgr.TCacheInstanceType.Panel:
                    return "Panel";
                case CacheMgr.TCacheInstanceType.Door:
                    return "Door";
                case CacheMgr.TCacheInstanceType.Reader:
                    return "Reader";
                case CacheMgr.TCacheInstanceType.Input:
                    return "Input";
                case CacheMgr.TCacheInstanceType.Output:
                    return "Output";
                case CacheMgr.TCacheInstanceType.IoControlModule:
                    return "IoControlModule";
                    
                default:
                    Logger.Error("Extensions.toString( TCacheInstanceType ) - Unexpected cache instance type = {0}.", type );
                    return "Unknown";
            }
        }
    }
}
