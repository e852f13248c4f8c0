using Milestone.DotNet.Logging;
namespace elrevex.onguard {
    /// <summary>
    /// Hands out the single shared connection object to the access-control system.
    /// </summary>
    public sealed class ElrevexOnGuardFactory {

        private static DataConduit m_Instance = null;
        private static readonly object m_InstanceLock = new object();

        private ElrevexOnGuardFactory(){}

        /// <summary>
        /// Created lazily on first access under a lock, so threads reaching it first at the same
        /// time share one instance.
        /// </summary>
        static public IElrevexOnGuard instance {
            get {
                lock(m_InstanceLock) {
                    if(m_Instance == null) {
                        m_Instance = new DataConduit();
                    }
                }
                return m_Instance;
            }
        }
    }
}
