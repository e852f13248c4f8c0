using Milestone.DotNet.Logging;
namespace elrevex.onguard {
    /// <summary>
    /// Hands out the single shared connection object to the access-control system.
    /// </summary>
    public sealed class ElrevexOnGuardFactory {

        private static DataConduit m_Instance = null;

        private ElrevexOnGuardFactory(){}

        /// <summary>
        /// Created lazily on first access with no lock, so two threads reaching it first at the
        /// same time could each build a separate instance.
        /// </summary>
        static public IElrevexOnGuard instance {
            get {
                if(m_Instance == null) {
                    m_Instance = new DataConduit();
                }
                return m_Instance;
            }
        }
    }
}
