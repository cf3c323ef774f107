/*
 * Holds the authoritative drop set with increasing ids, a fixed 30-second lifetime, pickup checks
 * and blink timing. Time is always passed in, so the rules read no clock.
 */
namespace StraftatDeathmatch;

using System.Collections.Generic;

/// <summary>Pure authoritative bounty invariants used by the server.</summary>
internal sealed class BountyRules
{
	public const float PickupRadius = 1.25f;
	public const float Lifetime = 30f;
	public const float BlinkDuration = 5f;

	internal sealed class Drop
	{
		public int Id; public float X, Y, Z; public float ExpiresAt;
	}

	private int _nextId;
	public readonly Dictionary<int, Drop> Drops = new();

	public Drop Spawn(float x, float y, float z, float now = 0f)
	{
		// Ids start at 1 and are never reused, even after Clear.
		var drop = new Drop { Id = ++_nextId, X = x, Y = y, Z = z, ExpiresAt = now + Lifetime };
		Drops.Add(drop.Id, drop);
		return drop;
	}

	public bool TryClaim(int id, bool alive, float distanceSquared, bool clearPath, float now = 0f)
	{
		// Claims only an existing, unexpired drop for a living player with a clear path at a
		// finite squared distance from 0 to 1.5625.
		if (!Drops.TryGetValue(id, out Drop? drop) || now >= drop.ExpiresAt || !alive || !clearPath ||
			float.IsNaN(distanceSquared) || distanceSquared < 0 || distanceSquared > PickupRadius * PickupRadius) return false;
		return Drops.Remove(id);
	}

	public bool Expire(float now)
	{
		bool removed = false;
		// Iterates a copy because entries are removed during the loop.
		foreach (Drop drop in new List<Drop>(Drops.Values))
			if (now >= drop.ExpiresAt) { Drops.Remove(drop.Id); removed = true; }
		return removed;
	}

	/// <summary>
	/// Blinks in the last 5 s, switching every 1/6 s: 4.9 s left gives phase 0 (shown), 4.8 gives
	/// phase 1 (hidden).
	/// </summary>
	public static bool IsVisible(float remaining) => remaining > 0 && (remaining > BlinkDuration || (int)((BlinkDuration - remaining) * 6f) % 2 == 0);
	public void Clear() => Drops.Clear();
}
