/*
 * Finds a floor point for a bounty near a death position. Search first tries the floor just below
 * the death. Otherwise it gathers candidate XZ columns from rings around the anchor, spawn points
 * and large collider footprints, and visits them nearest-first through ColumnOrder. Each column
 * gets one downward ray through the cached height range, and the closest floor hit that passes
 * SafeFloor is kept. Work is split into 1.5 ms slices across frames with a 250 ms total. Prepare
 * caches geometry per active scene handle, and World memoizes which colliders count as level
 * geometry.
 */
namespace StraftatDeathmatch;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Places bounties with one cast per projected world-space column, ordered by the true 3-D bound.
/// Scene geometry is immutable while active and is cached by scene handle.
/// </summary>
internal static class BountyPlacement
{
	/// <summary>
	/// An XZ rectangle inset 0.6 from a collider's bounds, plus the bounds centre.
	/// </summary>
	private struct Footprint { public float MinX; public float MaxX; public float MinZ; public float MaxZ; public float CenterX; public float CenterZ; }
	/// <summary>
	/// Shared query buffers, reused to avoid allocating on every cast.
	/// </summary>
	private static readonly RaycastHit[] ColumnHits = new RaycastHit[64];
	private static readonly RaycastHit[] SupportHits = new RaycastHit[16];
	private static readonly Collider[] Nearby = new Collider[64];
	/// <summary>
	/// Collider instance id to whether it counts as world geometry; cleared on scene change.
	/// </summary>
	private static readonly Dictionary<int, bool> WorldColliders = new();
	private static readonly List<Footprint> Footprints = new();
	private static readonly List<Vector3> Spawns = new();
	/// <summary>
	/// Initial value makes the first Prepare call rebuild.
	/// </summary>
	private static int _scene = int.MinValue;
	/// <summary>
	/// Vertical extent of world colliders; column rays span it with 2 units of margin.
	/// </summary>
	private static float _top;
	private static float _bottom;
	private const double SliceMs = 1.5;
	private const double BudgetMs = 250;

	private static bool World(Collider collider)
	{
		// Triggers and null never count as floor or obstruction.
		if (collider == null || collider.isTrigger) return false;
		int id = collider.GetInstanceID();
		if (!WorldColliders.TryGetValue(id, out bool world))
		{
			// Only member casts would otherwise pay expensive component lookup per hit.
			WorldColliders[id] = world = collider.GetComponentInParent<PlayerHealth>() == null &&
				collider.GetComponentInParent<ItemBehaviour>() == null &&
				collider.GetComponentInParent<DamageZone>() == null;
		}
		return world;
	}

	public static void Prepare()
	{
		// Rebuilds caches only when the active scene handle differs from the cached one.
		int scene = SceneManager.GetActiveScene().handle;
		if (scene == _scene) return;
		_scene = scene;
		WorldColliders.Clear();
		Footprints.Clear();
		Spawns.Clear();
		_top = float.MinValue;
		_bottom = float.MaxValue;
		foreach (Collider collider in UnityEngine.Object.FindObjectsOfType<Collider>())
		{
			if (!collider.enabled || !World(collider)) continue;
			Bounds b = collider.bounds;
			_top = Mathf.Max(_top, b.max.y);
			_bottom = Mathf.Min(_bottom, b.min.y);
			// Only colliders at least 1.1 units wide in both X and Z become footprints.
			if (b.size.x >= 1.1f && b.size.z >= 1.1f)
				Footprints.Add(new Footprint { MinX = b.min.x + .6f, MaxX = b.max.x - .6f, MinZ = b.min.z + .6f, MaxZ = b.max.z - .6f, CenterX = b.center.x, CenterZ = b.center.z });
		}
		// The true argument includes inactive spawn points.
		foreach (SpawnPoint spawn in UnityEngine.Object.FindObjectsOfType<SpawnPoint>(true)) Spawns.Add(spawn.transform.position);
		// With no world colliders, _top stays below _bottom; collapsing both to 0 keeps ray
		// lengths finite.
		if (_top < _bottom) { _top = _bottom = 0; }
	}

	private static RaycastHit[] Down(Vector3 origin, float distance, RaycastHit[] buffer, out int count)
	{
		count = Physics.RaycastNonAlloc(origin, Vector3.down, buffer, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
		// A full buffer may mean hits were cut off, so the cast is repeated with RaycastAll for
		// the full set.
		if (count < buffer.Length) return buffer;
		RaycastHit[] exact = Physics.RaycastAll(origin, Vector3.down, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
		count = exact.Length;
		return exact;
	}

	/// <summary>
	/// Finds the nearest world hit below origin within distance, and succeeds only if that hit is
	/// near-level (normal y ≥ 0.92).
	/// </summary>
	private static bool Floor(Vector3 origin, float distance, out RaycastHit floor)
	{
		floor = default; float best = float.MaxValue;
		RaycastHit[] hits = Down(origin, distance, SupportHits, out int count);
		for (int i = 0; i < count; i++)
			if (World(hits[i].collider) && hits[i].distance < best) { floor = hits[i]; best = hits[i].distance; }
		return best < float.MaxValue && floor.normal.y >= .92f;
	}

	/// <summary>
	/// Passes when three checks hold. A capsule 0.48–1.45 above the point, radius 0.4, touches no
	/// world collider. Eight probes 0.55 out all find level floor within 0.2 height. A sphere at
	/// 0.8, radius 0.6 and including triggers, touches no damage zone. A full buffer fails because
	/// colliders may be unchecked.
	/// </summary>
	internal static bool SafeFloor(Vector3 point)
	{
		int count = Physics.OverlapCapsuleNonAlloc(point + Vector3.up * .48f, point + Vector3.up * 1.45f, .4f, Nearby, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
		if (count == Nearby.Length) return false;
		for (int i = 0; i < count; i++) if (World(Nearby[i])) return false;
		for (int i = 0; i < 8; i++)
		{
			float angle = i * Mathf.PI / 4f;
			Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * .55f;
			// Each probe casts from 0.3 above over 0.6, so it only finds floors between 0.3 above
			// and 0.3 below the point.
			if (!Floor(point + offset + Vector3.up * .3f, .6f, out RaycastHit support) || Mathf.Abs(support.point.y - point.y) > .2f) return false;
		}
		count = Physics.OverlapSphereNonAlloc(point + Vector3.up * .8f, .6f, Nearby, Physics.AllLayers, QueryTriggerInteraction.Collide);
		if (count == Nearby.Length) return false;
		for (int i = 0; i < count; i++) if (Nearby[i].GetComponentInParent<DamageZone>() != null) return false;
		return true;
	}

	public static IEnumerator Search(Vector3 death, Action<Vector3> found)
	{
		// Fast path with no time slicing; results are lifted one unit above the floor.
		if (Floor(death + Vector3.up * .5f, 6f, out RaycastHit direct) && SafeFloor(direct.point)) { found(direct.point + Vector3.up); yield break; }

		var clock = Stopwatch.StartNew();
		double spent = 0;
		Prepare();
		// Clamping into the scene's height range keeps distances sensible when the death is far
		// above or below the level.
		var anchor = new Vector3(death.x, Mathf.Clamp(death.y, _bottom, _top), death.z);
		var columns = new ColumnOrder(anchor.x, anchor.z);
		columns.Add(anchor.x, anchor.z);
		// Seven rings, radius 1, 2, 4 … 64, with 24 columns each at 15-degree steps.
		for (float radius = 1f; radius <= 64f; radius *= 2f)
			for (int i = 0; i < 24; i++)
			{
				float angle = i * Mathf.PI / 12f;
				columns.Add(anchor.x + Mathf.Cos(angle) * radius, anchor.z + Mathf.Sin(angle) * radius);
			}
		foreach (Vector3 spawn in Spawns) columns.Add(spawn.x, spawn.z);
		foreach (Footprint footprint in Footprints)
		{
			// The footprint point nearest the anchor, plus its centre.
			columns.Add(Mathf.Clamp(anchor.x, footprint.MinX, footprint.MaxX), Mathf.Clamp(anchor.z, footprint.MinZ, footprint.MaxZ));
			columns.Add(footprint.CenterX, footprint.CenterZ);
		}

		float top = _top + 2f; float bottom = _bottom - 2f; float best = float.MaxValue; Vector3 bestPoint = Vector3.zero;
		var floors = new List<KeyValuePair<float, Vector3>>();
		// Next stops once no column's XZ bound is below best. A hit's 3-D squared distance is
		// never less than its column's XZ bound, so skipped columns cannot win.
		while (columns.Next(best, out float x, out float z))
		{
			RaycastHit[] hits = Down(new Vector3(x, top, z), top - bottom, ColumnHits, out int count);
			floors.Clear();
			for (int i = 0; i < count; i++)
			{
				float distanceSquared = (hits[i].point - anchor).sqrMagnitude;
				// Hits no nearer than best are dropped before the costly SafeFloor test.
				if (distanceSquared < best && hits[i].normal.y >= .92f && World(hits[i].collider)) floors.Add(new KeyValuePair<float, Vector3>(distanceSquared, hits[i].point));
			}
			// Sorted nearest-first, so the first safe floor is this column's best.
			floors.Sort((a, b) => a.Key.CompareTo(b.Key));
			foreach (KeyValuePair<float, Vector3> floor in floors)
				if (SafeFloor(floor.Value)) { best = floor.Key; bestPoint = floor.Value; break; }

			// Yields a frame once a slice passes 1.5 ms, and stops when the accumulated slices
			// reach 250 ms.
			if (clock.Elapsed.TotalMilliseconds >= SliceMs)
			{
				spent += clock.Elapsed.TotalMilliseconds;
				if (spent >= BudgetMs) break;
				yield return null;
				clock.Restart();
			}
		}
		// When the budget runs out, the best point so far is still used; found is not called when
		// nothing passed.
		if (best < float.MaxValue) found(bestPoint + Vector3.up);
	}
}

/// <summary>Incremental list sorted by each distinct column's admissible squared-XZ distance.</summary>
internal sealed class ColumnOrder
{
	/// <summary>
	/// Bound is the squared XZ distance from the column to the anchor.
	/// </summary>
	private struct Column { public float X; public float Z; public float Bound; }
	private readonly float _x; private readonly float _z;
	private readonly List<Column> _columns = new();
	/// <summary>
	/// Quarter-unit cells already taken, used to drop near-duplicate columns.
	/// </summary>
	private readonly HashSet<long> _cells = new();
	private bool _sorted; private int _next;
	public ColumnOrder(float anchorX, float anchorZ) { _x = anchorX; _z = anchorZ; }
	public int Count => _columns.Count;
	public void Add(float x, float z)
	{
		if (float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(z)) return;
		// x and z are rounded to quarter units, x in the high 32 bits and z as uint in the low
		// bits. For (1.1, -0.5) the cells are 4 and -2, so the key is (4 << 32) ^ 0xFFFFFFFE. The
		// first column in a cell wins.
		long key = ((long)Math.Round(x * 4f)) << 32 ^ (uint)(int)Math.Round(z * 4f);
		if (!_cells.Add(key)) return;
		float dx = x - _x, dz = z - _z;
		_columns.Add(new Column { X = x, Z = z, Bound = dx * dx + dz * dz });
	}
	public bool Next(float best, out float x, out float z)
	{
		// Sorted once, on the first call; columns are then handed out in order.
		if (!_sorted) { _columns.Sort((a, b) => a.Bound.CompareTo(b.Bound)); _sorted = true; }
		x = z = 0;
		// Ends when columns run out or the next bound cannot beat best.
		if (_next >= _columns.Count || _columns[_next].Bound >= best) return false;
		x = _columns[_next].X; z = _columns[_next].Z; _next++; return true;
	}
}
