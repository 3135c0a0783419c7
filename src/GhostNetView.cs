using UnityEngine;

namespace Disguise
{
    /// <summary>
    /// A ZNetView stand-in with empty Awake and OnDestroy callbacks, so the copy carries a net
    /// view that does nothing.
    /// </summary>
    internal sealed class GhostNetView : ZNetView
    {
        /// <summary>
        /// Unity calls these instead of the ZNetView callbacks, so waking does nothing.
        /// </summary>
        private void Awake()
        {
        }

        private void OnDestroy()
        {
        }
    }
}
