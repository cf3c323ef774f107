/*
 * Runs Ace bounty drops on both server and clients. The server finds a floor point after a death
 * over several frames, adds the drop to its ledger, and expires and awards drops every 50 ms.
 * Serialize turns the live ledger into a string, and ApplySynced rebuilds a client copy from it.
 * Tick is the per-frame entry point: it tears everything down when the mode, the shutdown setting
 * or a recent sync is missing. Otherwise it keeps one animated visual per drop and redraws a
 * camera command buffer that shows each active visual through walls. Materials, meshes and the
 * buffer are created lazily, and Reset destroys them.
 */
namespace StraftatDeathmatch;

using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Server economy plus per-client wall-through presentation for Ace bounties.</summary>
internal static class BountyManager
{
	/// <summary>
	/// Filled only on the server, because Place is started only there; it is the source the server
	/// draws from and serializes.
	/// </summary>
	private static readonly BountyRules Ledger = new();
	/// <summary>
	/// Client copy, replaced wholesale by ApplySynced; its expiry times are re-based on this
	/// machine's Time.time.
	/// </summary>
	private static readonly Dictionary<int, BountyRules.Drop> Remote = new();
	/// <summary>
	/// Keyed by drop id; a value may be a destroyed object, which Tick replaces.
	/// </summary>
	private static readonly Dictionary<int, GameObject> Visuals = new();
	private static Mesh? _head;
	private static Material? _gold;
	private static Material? _glow;
	/// <summary>
	/// Game time of the next server pickup pass; Reset sets it to 0 so the pass runs on the next
	/// Tick.
	/// </summary>
	private static float _nextTick;
	/// <summary>
	/// Reset does not clear this, so the fallback warning is logged at most once per session.
	/// </summary>
	private static bool _assetWarning;
	/// <summary>
	/// Camera that currently owns the buffer in _overlay; a different local camera moves the
	/// buffer.
	/// </summary>
	private static Camera? _camera;
	private static CommandBuffer? _overlay;
	private static Material? _reveal;
	private static Material? _haloMaterial;
	private static Mesh? _halo;

	private static Vector3 Position(BountyRules.Drop drop) => new(drop.X, drop.Y, drop.Z);

	public static void Spawn(Vector3 deathPosition)
	{
		// RoundEpoch is captured now so Place can drop the result if the round changes while the
		// search runs across frames.
		if (!PlayerLookup.IsServer || DeathmatchPlugin.Instance == null) return;
		DeathmatchPlugin.Instance.StartCoroutine(Place(deathPosition, ScoreKeeper.RoundEpoch));
	}

	private static IEnumerator Place(Vector3 death, int epoch)
	{
		Vector3? position = null;
		// The search is stepped once per frame here, and the callback stores its result in
		// position.
		IEnumerator search = BountyPlacement.Search(death, found => position = found);
		while (search.MoveNext())
		{
			yield return null;
			// Checked after each yielded frame, so a point found for an old round or a finished
			// match is never spawned.
			if (epoch != ScoreKeeper.RoundEpoch || ScoreKeeper.MatchOver) yield break;
		}

		if (position == null)
		{
			DeathmatchPlugin.Log?.LogWarning("[Bounty] No safe floor found near the defeated ace; drop skipped.");
			yield break;
		}

		// MarkDirty makes the next sync carry the new drop to clients.
		Ledger.Spawn(position.Value.x, position.Value.y, position.Value.z, Time.time);
		ScoreKeeper.MarkDirty();
	}

	public static void Tick()
	{
		// The server uses its own shutdown setting. A client needs a synced active mode, synced
		// shutdown enabled and a sync under 6 unscaled seconds old, so a stalled feed hides the
		// drops.
		if (!ScoreKeeper.ModeActiveLocally() || ScoreKeeper.MatchOver ||
			!(PlayerLookup.IsServer ? DeathmatchPlugin.ShutdownEnabled.Value : ScoreKeeper.SyncedActive && ScoreKeeper.SyncedShutdownEnabled && Time.unscaledTime - ScoreKeeper.LastSyncTime < 6f))
		{
			// Reset also destroys the shared materials and meshes; they are rebuilt lazily on next
			// use.
			if (Ledger.Drops.Count > 0 || Remote.Count > 0 || Visuals.Count > 0) { Reset(); ScoreKeeper.MarkDirty(); }
			return;
		}

		if (PlayerLookup.IsServer && Time.time >= _nextTick)
		{
			// Pickups and expiry run at most every 0.05 s of game time, not every frame.
			_nextTick = Time.time + 0.05f;
			// Cheap unless the scene handle changed; keeps placement caches in step with scene
			// loads.
			BountyPlacement.Prepare();
			if (Ledger.Expire(Time.time)) ScoreKeeper.MarkDirty();
			// Iterates a copy because TryClaim removes entries from the ledger.
			foreach (BountyRules.Drop drop in new List<BountyRules.Drop>(Ledger.Drops.Values))
			{
				int winner = -1;
				// Starts at the pickup radius squared (1.5625), so only bodies within 1.25 units
				// count. Each closer body with clear sight tightens it: squared distances 1.0 then
				// 0.4 leave the 0.4 body as winner.
				float nearest = BountyRules.PickupRadius * BountyRules.PickupRadius;
				foreach (int id in ClientInstance.playerInstances.Keys)
				{
					if (!PlayerLookup.TryGetLivingBody(id, out GameObject body)) continue;
					Vector3 pickup = body.transform.position + Vector3.up;
					float distance = (pickup - Position(drop)).sqrMagnitude;
					if (distance <= nearest && WorldSight.Clear(pickup, Position(drop))) { winner = id; nearest = distance; }
				}
				// TryClaim rechecks existence, expiry and radius against the ledger before
				// removing the drop.
				if (winner >= 0 && Ledger.TryClaim(drop.Id, alive: true, nearest, clearPath: true, Time.time))
				{
					ScoreKeeper.AwardBounty(winner);
					// The award can end the match, so no further drops are claimed.
					if (ScoreKeeper.MatchOver) break;
				}
			}
		}

		// MatchOver can become true during the award pass above.
		if (ScoreKeeper.MatchOver) { Reset(); return; }
		Dictionary<int, BountyRules.Drop> target = PlayerLookup.IsServer ? Ledger.Drops : Remote;
		// Iterates a key copy because visuals are removed inside the loop.
		foreach (int id in new List<int>(Visuals.Keys))
			if (!target.ContainsKey(id)) { Object.Destroy(Visuals[id]); Visuals.Remove(id); }
		foreach (BountyRules.Drop drop in target.Values)
		{
			// Unity's null check also catches a visual whose object was destroyed, which is then
			// rebuilt.
			if (!Visuals.TryGetValue(drop.Id, out GameObject visual) || visual == null) Visuals[drop.Id] = visual = CreateVisual();
			// Hidden on alternate blink phases in the last five seconds; the object is kept so it
			// can reappear.
			visual.SetActive(BountyRules.IsVisible(drop.ExpiresAt - Time.time));
			Animate(visual, Position(drop), Time.time);
		}
		DrawThroughWalls();
	}

	private static void DrawThroughWalls()
	{
		Camera? camera = CombatVisuals.LocalCamera();
		// Identity comparison: a new camera, or none, detaches the buffer from the old camera and
		// attaches a fresh one at AfterEverything.
		if (!ReferenceEquals(_camera, camera))
		{
			ReleaseOverlay();
			_camera = camera;
			if (_camera != null)
			{
				_overlay = new CommandBuffer { name = "Deathmatch bounty reveal" };
				_camera.AddCommandBuffer(CameraEvent.AfterEverything, _overlay);
			}
		}
		if (_overlay == null) return;
		// The buffer is rebuilt on every call: one halo and one reveal pass per active visual.
		_overlay.Clear();
		if (_reveal == null)
		{
			_reveal = CombatVisuals.CreateRevealMaterial();
			_reveal.name = "Deathmatch Gold Reveal";
			_reveal.SetColor("_Color", new Color(1f, 0.72f, 0.06f, 0.85f));
		}
		if (_halo == null) _halo = CreateHaloMesh();
		if (_haloMaterial == null)
		{
			_haloMaterial = CombatVisuals.CreateRevealMaterial();
			_haloMaterial.name = "Deathmatch Distant Bounty Halo";
			_haloMaterial.SetColor("_Color", Color.white);
		}
		foreach (GameObject visual in Visuals.Values)
		{
			if (visual == null || !visual.activeInHierarchy) continue;
			Vector3 position = visual.transform.position;
			// The halo grows with camera distance so far drops stay readable.
			float radius = HaloRadius(Vector3.Distance(_camera!.transform.position, position));
			// Using the camera rotation turns the ring, built flat in the XY plane, to face the
			// viewer.
			_overlay.DrawMesh(_halo!, Matrix4x4.TRS(position, _camera.transform.rotation, Vector3.one * radius), _haloMaterial!);
			CombatVisuals.DrawReveal(_overlay, new[] { visual.GetComponentInChildren<MeshRenderer>() }, _reveal);
		}
	}

	/// <summary>
	/// Distance 0 gives 1.2 × 0.55 = 0.66; distance 50 gives 1.2 × (0.55 + 1.1) = 1.98. Negative
	/// distances clamp to 0.
	/// </summary>
	internal static float HaloRadius(float distance) => 1.2f * (0.55f + Mathf.Max(0f, distance) * 0.022f);

	/// <summary>
	/// Builds five concentric 64-vertex rings in the XY plane whose vertex alpha is 0 at centre and
	/// edge and peaks at 0.32 on radius 0.62, giving a soft band. Each adjacent ring pair is joined
	/// by two triangles per segment, so the index array holds 4 × 64 × 6 = 1536 entries.
	/// </summary>
	private static Mesh CreateHaloMesh()
	{
		const int segments = 64;
		float[] radii = { 0f, 0.48f, 0.62f, 0.76f, 1f };
		float[] alpha = { 0f, 0.04f, 0.32f, 0.09f, 0f };
		var vertices = new Vector3[radii.Length * segments];
		var colors = new Color[vertices.Length];
		var triangles = new int[(radii.Length - 1) * segments * 6];
		for (int row = 0; row < radii.Length; row++)
			for (int i = 0; i < segments; i++)
			{
				float angle = i * Mathf.PI * 2f / segments;
				int index = row * segments + i;
				vertices[index] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * radii[row];
				colors[index] = new Color(1f, 0.73f, 0.12f, alpha[row]);
				// The outer ring starts no quads; it only closes those of the ring inside it.
				if (row == radii.Length - 1) continue;
				// The modulo joins the last segment back to the first vertex of the same ring.
				int next = row * segments + (i + 1) % segments;
				int t = index * 6;
				triangles[t] = index; triangles[t + 1] = next; triangles[t + 2] = index + segments;
				triangles[t + 3] = next; triangles[t + 4] = next + segments; triangles[t + 5] = index + segments;
			}
		var mesh = new Mesh { name = "Deathmatch Soft Gold Ring", vertices = vertices, colors = colors, triangles = triangles };
		mesh.RecalculateBounds();
		return mesh;
	}

	private static void ReleaseOverlay()
	{
		if (_overlay != null)
		{
			// The Unity null check skips a destroyed camera. _camera is always cleared, so the
			// next DrawThroughWalls sees a change.
			if (_camera != null) _camera.RemoveCommandBuffer(CameraEvent.AfterEverything, _overlay);
			_overlay.Release();
			_overlay = null;
		}
		_camera = null;
	}

	internal static GameObject CreateVisual()
	{
		// The head mesh is found by name among loaded meshes once and cached until Reset.
		if (_head == null)
			foreach (Mesh mesh in Resources.FindObjectsOfTypeAll<Mesh>())
				if (mesh.name == "SM_Aboubi_Head00") { _head = mesh; break; }
		// _glow is created only alongside _gold, so both exist together.
		if (_gold == null)
		{
			_gold = new Material(Shader.Find("Standard")) { name = "Deathmatch Bounty Gold", color = new Color(1f, .65f, .06f) };
			_gold.SetFloat("_Metallic", .65f);
			_gold.SetFloat("_Glossiness", .7f);
			_gold.EnableKeyword("_EMISSION");
			_gold.SetColor("_EmissionColor", new Color(.65f, .28f, .015f));
			_glow = new Material(Shader.Find("Sprites/Default")) { name = "Deathmatch Bounty Halo", color = new Color(1f, .7f, .08f) };
		}
		var root = new GameObject("Deathmatch Ace Bounty");
		if (_head != null)
		{
			var head = new GameObject("Golden Aboubi Head");
			head.transform.SetParent(root.transform, false);
			head.AddComponent<MeshFilter>().sharedMesh = _head;
			head.AddComponent<MeshRenderer>().sharedMaterial = _gold;
			// Offsetting by the scaled bounds centre centres the mesh on the root pivot that
			// Animate moves and spins.
			head.transform.localPosition = -_head.bounds.center * 1.6f;
			head.transform.localScale = Vector3.one * 1.6f;
		}
		else
		{
			var fallback = GameObject.CreatePrimitive(PrimitiveType.Sphere);
			fallback.transform.SetParent(root.transform, false);
			// The sphere's collider is removed so the token takes no part in physics.
			Object.Destroy(fallback.GetComponent<Collider>());
			fallback.GetComponent<Renderer>().sharedMaterial = _gold;
			fallback.transform.localScale = Vector3.one * .6f;
			if (!_assetWarning) { _assetWarning = true; DeathmatchPlugin.Log?.LogWarning("[Bounty] Aboubi head mesh unavailable; using a gold token fallback."); }
		}
		var halo = new GameObject("Bounty Halo");
		halo.transform.SetParent(root.transform, false);
		LineRenderer line = halo.AddComponent<LineRenderer>();
		line.sharedMaterial = _glow;
		line.useWorldSpace = false;
		line.loop = true;
		line.widthMultiplier = .025f;
		line.positionCount = 40;
		// A 40-point loop of radius 0.45, 0.3 below the pivot, in local space, so it bobs and
		// spins with the root.
		for (int i = 0; i < 40; i++) { float angle = i * Mathf.PI * 2f / 40; line.SetPosition(i, new Vector3(Mathf.Cos(angle) * .45f, -.3f, Mathf.Sin(angle) * .45f)); }
		var label = new GameObject("Bounty Point Label");
		label.transform.SetParent(root.transform, false);
		label.transform.localPosition = Vector3.up * .57f;
		TextMeshPro text = label.AddComponent<TextMeshPro>();
		text.text = "+1";
		text.fontSize = 4; text.alignment = TextAlignmentOptions.Center; text.color = new Color(1f, .85f, .2f); text.rectTransform.sizeDelta = new Vector2(1f, .4f);
		return root;
	}

	internal static void Animate(GameObject visual, Vector3 position, float time)
	{
		// Bobs ±0.13 units at 2.6 rad/s and spins 65 degrees per second, both from the time passed
		// in.
		visual.transform.position = position + Vector3.up * (Mathf.Sin(time * 2.6f) * .13f);
		visual.transform.rotation = Quaternion.Euler(0f, time * 65f, 0f);
		Transform? label = visual.transform.Find("Bounty Point Label");
		var camera = CombatVisuals.LocalCamera();
		// The label copies the camera rotation so the text faces the viewer despite the root's
		// spin.
		if (label != null && camera != null) label.rotation = camera.transform.rotation;
	}

	/// <summary>
	/// Emits "id:x:y:z:remaining" entries joined by ';', for example "3:1.5:0:-2:12.25". The "R"
	/// format and invariant culture let clients parse exact values in any locale, and remaining
	/// seconds are sent because clocks differ between machines.
	/// </summary>
	public static string Serialize()
	{
		var result = new StringBuilder();
		foreach (BountyRules.Drop drop in Ledger.Drops.Values)
		{
			float remaining = drop.ExpiresAt - Time.time;
			// Skips drops that have run out but are still awaiting the next Expire pass.
			if (remaining <= 0) continue;
			if (result.Length > 0) result.Append(';');
			result.Append(drop.Id).Append(':').Append(drop.X.ToString("R", CultureInfo.InvariantCulture)).Append(':')
				.Append(drop.Y.ToString("R", CultureInfo.InvariantCulture)).Append(':').Append(drop.Z.ToString("R", CultureInfo.InvariantCulture)).Append(':')
				.Append(remaining.ToString("R", CultureInfo.InvariantCulture));
		}
		return result.ToString();
	}

	/// <summary>
	/// An empty or null string clears every client drop. Each entry needs exactly five fields, and
	/// bad, non-finite or non-positive entries are skipped one by one. A repeated id keeps the
	/// later entry.
	/// </summary>
	public static void ApplySynced(string data)
	{
		Remote.Clear();
		if (string.IsNullOrEmpty(data)) return;
		foreach (string entry in data.Split(';'))
		{
			string[] parts = entry.Split(':');
			if (parts.Length != 5 || !int.TryParse(parts[0], out int id) ||
				!Parse(parts[1], out float x) || !Parse(parts[2], out float y) || !Parse(parts[3], out float z) ||
				!Parse(parts[4], out float remaining) || remaining <= 0) continue;
			// Remaining time is capped at Lifetime (30 s), then re-based onto this machine's
			// Time.time.
			Remote[id] = new BountyRules.Drop { Id = id, X = x, Y = y, Z = z, ExpiresAt = Time.time + Mathf.Min(BountyRules.Lifetime, remaining) };
		}
	}

	/// <summary>
	/// float.TryParse can yield NaN or infinity, which would break positions and timing.
	/// </summary>
	private static bool Parse(string value, out float result) =>
		float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) && !float.IsNaN(result) && !float.IsInfinity(result);

	public static void Reset()
	{
		Ledger.Clear();
		Remote.Clear();
		ReleaseOverlay();
		if (_reveal != null) Object.Destroy(_reveal);
		_reveal = null;
		if (_haloMaterial != null) Object.Destroy(_haloMaterial);
		if (_halo != null) Object.Destroy(_halo);
		_haloMaterial = null;
		_halo = null;
		foreach (var visual in Visuals.Values) if (visual != null) Object.Destroy(visual);
		Visuals.Clear();
		// Lets the server pickup pass run on the next Tick.
		_nextTick = 0;
		if (_gold != null) Object.Destroy(_gold);
		if (_glow != null) Object.Destroy(_glow);
		// _head is only dropped, not destroyed, because it is an existing loaded mesh rather than
		// one created here.
		_gold = null; _glow = null; _head = null;
	}
}
