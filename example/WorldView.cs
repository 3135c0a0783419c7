// The example's look at the world as the camera would show it: each active object with an
// enabled renderer, by name and position, its active parts that draw, and what its animator plays.
using System.Linq;
using System.Text;
using UnityEngine;

namespace Example
{
    internal static class WorldView
    {
        internal static string Describe()
        {
            var text = new StringBuilder("world:\n");
            // Objects whose renderers are all disabled do not appear, because they would not be
            // drawn.
            var drawn = Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Where(r => r.enabled);
            // Grouping by the root gives one line per top-level object, listing every drawn part
            // beneath it.
            foreach (var group in drawn.GroupBy(r => r.transform.root))
            {
                Transform root = group.Key;
                Vector3 p = root.position;
                // Only the yaw (the y Euler angle) is shown.
                text.Append($"  {root.name} at ({p.x:0.00}, {p.y:0.00}, {p.z:0.00}) turned {root.eulerAngles.y:0}: ");
                text.Append(string.Join(", ", group.Select(r => r.name + (r is ParticleSystemRenderer ? " (particles)" : string.Empty))) + "\n");
                Animator animator = root.GetComponentInChildren<Animator>();
                if (animator == null)
                    continue;
                text.Append($"    animator: forward_speed {animator.GetFloat(Animator.StringToHash("forward_speed")):0.00}, " +
                            $"blocking {(animator.GetBool(Animator.StringToHash("blocking")) ? "yes" : "no")}, " +
                            $"triggers [{string.Join(", ", animator.m_firedTriggers)}]\n");
                // Clearing the list means the next look shows only the triggers fired since this
                // one.
                animator.m_firedTriggers.Clear();
            }
            Player you = Player.m_localPlayer;
            if (you != null)
            {
                // Inactive children are included, so the counts read as drawn out of all, for
                // example "renderers on 3/5".
                Renderer[] own = you.GetComponentsInChildren<Renderer>(true);
                Cloth[] cloths = you.GetComponentsInChildren<Cloth>(true);
                FootStep steps = you.GetComponent<FootStep>();
                text.Append($"  you: {you.name}, renderers on {own.Count(r => r.enabled)}/{own.Length}, " +
                            $"cloth on {cloths.Count(c => c.enabled)}/{cloths.Length}, steps [{string.Join(", ", steps.m_played)}], " +
                            $"camera {ValheimHost.Camera.m_distance:0.0} m behind\n");
                // The steps played are cleared, just as the triggers were, so each look reports
                // only new ones.
                steps.m_played.Clear();
            }
            return text.ToString();
        }
    }
}
