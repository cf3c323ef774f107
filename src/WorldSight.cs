using UnityEngine;

namespace StraftatDeathmatch;

internal static class WorldSight
{
    // World geometry only: colliders belonging to a player do not block the line. Trigger
    // colliders and the Ignore Raycast layer are skipped.
    public static bool Clear(Vector3 from, Vector3 to)
    {
        Vector3 delta = to - from;
        float distance = delta.magnitude;
        // Under 1 cm counts as clear. This also avoids dividing by zero below.
        if (distance < 0.01f)
        {
            return true;
        }
        RaycastHit[] hits = Physics.RaycastAll(from, delta / distance, distance, ~(1 << 2), QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits.Length; i++)
        {
            Collider c = hits[i].collider;
            // RaycastAll hits are unordered, so every hit is checked. Any non-player collider
            // blocks the line.
            if (c.GetComponentInParent<PlayerHealth>() == null)
            {
                return false;
            }
        }
        return true;
    }
}
