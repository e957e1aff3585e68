/*
 * Game-control tools for tests, each a [Tool] method that returns an anonymous object with a
 * success flag and either results or an error. Work that touches the world is handed to
 * MainThreadDispatcher as a lambda, mostly with 15000 as the wait limit. Clearing hostile
 * creatures is shared code: world/clear_hostiles calls ClearOnMainThread once, while
 * world/keep_clear starts a thread timer whose ticks reach it through the dispatcher. The
 * keep_clear settings and running count live in static fields guarded by KeepClearGate.
 * player/teleport starts the move in one main-thread job, then polls from the calling thread until
 * the teleport ends, setting the character down with TryLandingHeight when it was dropped from
 * HighUp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using HarmonyLib;
using Lib.GAB.Tools;
using UnityEngine;

namespace ValAgentBridge.Tools;

/// <summary>
/// Changing the world for tests: player position, time, weather, spawning.
/// </summary>
public class ControlTools
{
	// Drop from this height when no landing spot was found.
	private const float HighUp = 800f;

	// Above the tallest terrain: a ray reaches the highest surface over any spot.
	private const float RayStart = 1000f;

	// Ground, water floor, boulders, pieces, terrain: what a landing spot can stand on.
	// Creatures, players, items, projectiles and trigger zones are left out.
	private static readonly int SolidMask =
		LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

	/// <summary>
	/// Guards KeepClearOn, KeepClearChosen, the keep_clear settings and the removed count. Readers
	/// on the timer thread and on dashboard calls then never see settings that Switch has only half
	/// changed.
	/// </summary>
	private static readonly object KeepClearGate = new object();

	/// <summary>
	/// Harmony accessor for the character's private highest-altitude field. It stays null until the
	/// first delayed landing in Teleport builds it, and is reused after that.
	/// </summary>
	private static AccessTools.FieldRef<Character, float> _maxAirAltitude;

	private static void Log(string text) => ValAgentBridgePlugin.ModLogger.LogInfo(text);

	/// <summary>True while keep_clear is on (creatures near the player are being removed).</summary>
	public static bool KeepClearOn { get; private set; }

	/// <summary>True once the owner has chosen either way (on or off), in this session.</summary>
	public static bool KeepClearChosen { get; private set; }

	/// <summary>Current keep_clear state, for dashboards.</summary>
	public static object KeepClearState()
	{
		// Read under the lock so the flag, radius, interval and count all come from one moment.
		// When off, the settings report as zero, but removedSoFar still shows the running total.
		lock (KeepClearGate) return KeepClearOn
			? new { on = true, radius = _keepClearRadius, everySeconds = _keepClearEvery,
					includeBosses = _keepClearBosses, removedSoFar = _keepClearRemoved }
			: new { on = false, radius = 0f, everySeconds = 0.0, includeBosses = false,
					removedSoFar = _keepClearRemoved };
	}

	/// <summary>
	/// Records that a choice was made and applies it through Switch inside the lock, then returns
	/// the state. Calling again with on=true replaces the running timer with one that uses the new
	/// settings.
	/// </summary>
	[Tool("world/keep_clear", Description =
		"(cheat) Removes creatures hostile to the player every few seconds, between calls and test scripts, " +
		"so one can't kill the character mid-test. Off by default. At the start of testing, offer it to the owner " +
		"and turn it on only if they want it; leave it off when the test is about hostile creatures " +
		"(spawning, combat, AI, raids) or measures performance. Same rules as world/clear_hostiles. " +
		"Returns the state.")]
	public object KeepClear(
		[ToolParameter(Description = "true = keep clearing, false = stop")] bool on,
		[ToolParameter(Description = "Radius in metres around the player (default 50, max 200)")] float radius = 50,
		[ToolParameter(Description = "Seconds between clearings (default 5, 2 to 600)")] double every = 5,
		[ToolParameter(Description = "Also remove bosses (default false)")] bool includeBosses = false)
	{
		lock (KeepClearGate)
		{
			// The choice is now explicit.
			KeepClearChosen = true;
			Switch(on, radius, every, includeBosses);
		}
		return new { success = true, keepClear = KeepClearState() };
	}

	/// <summary>
	/// The caller holds KeepClearGate. Any running timer is disposed first, so turning on twice
	/// never leaves two timers ticking.
	/// </summary>
	private static void Switch(bool on, float radius, double every, bool includeBosses)
	{
		_keepClear?.Dispose();
		_keepClear = null;
		KeepClearOn = on;
		if (on)
		{
			// Out-of-range values are clamped, not refused: radius 500 becomes 200, and radius 0
			// becomes 1.
			_keepClearRadius = Mathf.Clamp(radius, 1, 200);
			// every=1 gives Math.Min(600, 1) = 1, then Math.Max(2, 1) = 2 seconds; every=1000
			// gives 600.
			_keepClearEvery = Math.Max(2, Math.Min(600, every));
			_keepClearBosses = includeBosses;
			// A due time of zero makes the first clearing run at once on a thread-pool thread,
			// then again every _keepClearEvery seconds.
			_keepClear = new System.Threading.Timer(_ => KeepClearTick(), null,
				TimeSpan.Zero, TimeSpan.FromSeconds(_keepClearEvery));
		}
		// Logs the clamped values, not the requested ones.
		Log(on ? $"world/keep_clear: on, hostile creatures within {_keepClearRadius:F0} m are removed every {_keepClearEvery:F0} s"
			   : "world/keep_clear: off");
	}

	/// <summary>
	/// Null while keep_clear is off; Switch disposes it and makes a new one each time it is turned
	/// on.
	/// </summary>
	private static System.Threading.Timer _keepClear;
	private static float _keepClearRadius;
	private static double _keepClearEvery;
	private static bool _keepClearBosses;
	/// <summary>
	/// Running total across every on/off cycle; Switch never resets it.
	/// </summary>
	private static int _keepClearRemoved;
	private static int _keepClearBusy; // timer ticks must not pile up on a slow main thread

	private static void KeepClearTick()
	{
		// One timer thread at a time: a tick that is still waiting for the main thread
		// makes the next ones skip instead of piling up.
		if (Interlocked.Exchange(ref _keepClearBusy, 1) == 1) return;
		// The finally releases the busy flag even when KeepClearOnce throws, so one failure does
		// not block later ticks.
		try { KeepClearOnce(); }
		finally { Interlocked.Exchange(ref _keepClearBusy, 0); }
	}

	/// <summary>
	/// Copies the settings under the lock, then waits for the main thread outside it, so KeepClear
	/// and KeepClearState are not held up by a slow frame. A tick that fires just after Switch
	/// turned keep_clear off stops at the flag check.
	/// </summary>
	private static void KeepClearOnce()
	{
		float radius; bool bosses;
		lock (KeepClearGate)
		{
			if (!KeepClearOn) return;
			radius = _keepClearRadius;
			bosses = _keepClearBosses;
		}
		try
		{
			// Runs the sweep on the main thread with 5000 passed as the wait limit. With no local
			// player the tick counts 0 and removes nothing.
			var removed = MainThreadDispatcher.Run(() =>
				Player.m_localPlayer == null ? 0 : ClearOnMainThread(radius, bosses).n, 5000);
			if (removed > 0)
			{
				// Added under the lock because KeepClearState reads the count from other threads.
				lock (KeepClearGate) _keepClearRemoved += removed;
			}
		}
		catch (Exception) { /* world not ready */ }
	}

	/// <summary>
	/// A single sweep through the same code that keep_clear's ticks use, answered with counts by
	/// prefab and the number of bosses spared.
	/// </summary>
	[Tool("world/clear_hostiles", Description =
		"(cheat) Remove creatures hostile to the player within a radius, so a test isn't interrupted by " +
		"attacks. Leaves the player untouched (no god mode). Never removes players or tamed animals; " +
		"bosses only with includeBosses. Returns what was removed.")]
	public object ClearHostiles(
		[ToolParameter(Description = "Radius in metres around the player (default 50, max 200)")] float radius = 50,
		[ToolParameter(Description = "Also remove bosses (default false)")] bool includeBosses = false)
	{
		return ClearNow(radius, includeBosses);
	}

	/// <summary>
	/// Answers "Not in a world." rather than an empty result when there is no player or scene.
	/// </summary>
	private static object ClearNow(float radius, bool includeBosses)
	{
		return MainThreadDispatcher.RunTool(() =>
		{
			if (Player.m_localPlayer == null || ZNetScene.instance == null) return new { success = false, error = "Not in a world." };
			var (n, byKind, bossesLeft) = ClearOnMainThread(radius, includeBosses);
			return new { success = true, removed = n, kinds = byKind, bossesLeft };
		}, 15000);
	}

	/// <summary>
	/// Must run on the main thread. It returns the number removed, a count per prefab name and how
	/// many hostile bosses were spared. The radius is clamped to 1..200 here as well.
	/// </summary>
	private static (int n, Dictionary<string, int> byKind, int bossesLeft) ClearOnMainThread(float radius, bool includeBosses)
	{
		var removed = new Dictionary<string, int>();
		int bossesLeft = 0;
		Player player = Player.m_localPlayer;
		if (player == null || ZNetScene.instance == null) return (0, removed, 0);
		var near = new List<Character>();
		// Fills near with the characters within the clamped radius of the player's position.
		Character.GetCharactersInRange(player.transform.position, Mathf.Clamp(radius, 1, 200), near);
		foreach (Character c in near)
		{
			if (c == null || c.IsPlayer()) continue;       // players
			if (c.IsTamed()) continue;                     // your own tame animals
			// Characters that BaseAI.IsEnemy does not rate as enemies of the player stay.
			if (!BaseAI.IsEnemy(player, c)) continue;
			// bossesLeft counts only bosses that passed the player, tame and enemy checks, so a
			// tame or non-hostile boss never adds to it.
			if (c.IsBoss() && !includeBosses) { bossesLeft++; continue; }
			string name = Utils.GetPrefabName(c.gameObject);
			// Counts per prefab name: two Greyling and one Troll give {Greyling: 2, Troll: 1}.
			removed[name] = removed.TryGetValue(name, out int k) ? k + 1 : 1;
			ZNetScene.instance.Destroy(c.gameObject);
		}
		// The total is the sum of the per-name counts, one for each destroyed character.
		int n = removed.Values.Sum();
		// Nothing is logged when the sweep removed nothing, so keep_clear ticks in an empty area
		// leave the log quiet.
		if (n > 0) Log($"world/clear_hostiles: removed {n} within {radius:F0} m ({string.Join(", ", removed.Select(kv => $"{kv.Value} {kv.Key}"))})");
		return (n, removed, bossesLeft);
	}

	/// <summary>
	/// Arguments are parsed before touching the game, so a bad flag fails without a trip to the
	/// main thread; an empty argument leaves that mode as it is.
	/// </summary>
	[Tool("player/set_protection", Description =
		"Keep the player safe while a test runs: god = takes no damage, ghost = creatures ignore the player. " +
		"Switched directly, not through the console, so the character is not marked as having used cheats. " +
		"Leave an argument out to keep it as it is; returns the state before and after. Fails when another " +
		"mod keeps it off (Server Devcommands allows god/ghost only while devcommands are on); world/keep_clear " +
		"works without. Not saved: both are off again after a restart.")]
	public object SetProtection(
		[ToolParameter(Description = "No damage (true/false; leave out to keep)")] string god = "",
		[ToolParameter(Description = "Creatures ignore the player (true/false; leave out to keep)")] string ghost = "")
	{
		// Flag returns null both for empty text and for words it does not know; the Length checks
		// below tell the two apart.
		bool? wantGod = Flag(god), wantGhost = Flag(ghost);
		// god="maybe" fails here; god="" gives null with length 0 and passes as "keep".
		if ((god.Length > 0 && wantGod == null) || (ghost.Length > 0 && wantGhost == null))
			return new { success = false, error = "god and ghost take true or false." };
		return MainThreadDispatcher.RunTool(() =>
		{
			Player player = Player.m_localPlayer;
			if (player == null) return new { success = false, error = "Not in a world." };
			// Both states are read back from the player rather than taken from the request, since
			// the switch may not take effect.
			var before = new { god = player.InGodMode(), ghost = player.InGhostMode() };
			if (wantGod != null) player.SetGodMode(wantGod.Value);
			if (wantGhost != null) player.SetGhostMode(wantGhost.Value);
			var after = new { god = player.InGodMode(), ghost = player.InGhostMode() };
			var missed = new List<string>();
			// A mode that was asked on but reads back off is set off explicitly and listed in
			// missed. Asking for off never counts as missed.
			if (wantGod == true && !after.god) { player.SetGodMode(false); missed.Add("god"); }
			if (wantGhost == true && !after.ghost) { player.SetGhostMode(false); missed.Add("ghost"); }
			if (missed.Count > 0)
			{
				// The message depends only on whether a plugin with that key is loaded in the
				// BepInEx chain loader.
				string blocker = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("server_devcommands")
					? "Server Devcommands allows god and ghost only while devcommands are on (console/set_devcommands on=true; ask the owner first)"
					: "another mod keeps it off";
				Log("player/set_protection: " + string.Join(" and ", missed) + " stayed off: " + blocker);
				return new
				{
					success = false,
					error = $"{string.Join(" and ", missed)} mode stayed off: {blocker}. world/keep_clear keeps creatures away without it.",
					before,
					after
				};
			}
			// Logs only when something was asked; a call with both arguments left out just reports
			// the state.
			if (wantGod != null || wantGhost != null)
				Log($"player/set_protection: god {after.god}, ghost {after.ghost}");
			return new { success = true, before, after };
		}, 15000);
	}

	/// <summary>
	/// Trims and lowercases before matching, so " Yes " gives true. Anything else, empty text
	/// included, gives null.
	/// </summary>
	private static bool? Flag(string text)
	{
		switch (text.Trim().ToLowerInvariant())
		{
			case "true": case "on": case "yes": case "1": return true;
			case "false": case "off": case "no": case "0": return false;
			default: return null;
		}
	}

	[Tool("world/find_locations", Description =
		"Find generated places (trader, boss altars, dungeons, villages, ...) nearest the player. With no " +
		"name: lists the place types in this world and how many of each. Names are prefab names, e.g. " +
		"Vendor_BlackForest, Eikthyrnir, Crypt2, StartTemple; a part of the name matches.")]
	public object FindLocations(
		[ToolParameter(Description = "Part of the place name (empty = list the types)")] string name = "",
		[ToolParameter(Description = "How many to return (default 5)")] int max = 5)
	{
		return MainThreadDispatcher.RunTool(() =>
		{
			if (ZoneSystem.instance == null) return new { success = false, error = "Not in a world." };
			// Copied into a list once because it is walked again for grouping or matching.
			List<ZoneSystem.LocationInstance> all = ZoneSystem.instance.GetLocationList().ToList();
			if (string.IsNullOrWhiteSpace(name))
			{
				// With no name there is one entry per LocName, sorted by name, with its count;
				// total counts every entry in the list.
				var kinds = all.GroupBy(LocName).OrderBy(g => g.Key)
					.Select(g => new { name = g.Key, count = g.Count() }).ToList();
				return new { success = true, total = all.Count, types = kinds };
			}
			// Without a local player, distances are measured from the world origin.
			Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
			// Case-insensitive substring match. Distance is on the ground plane (x and z only), so
			// height difference is ignored.
			var matches = all.Where(l => LocName(l).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
				.Select(l => (l, dist: Vector2.Distance(new Vector2(l.m_position.x, l.m_position.z), new Vector2(from.x, from.z))))
				.OrderBy(m => m.dist).ToList();
			if (matches.Count == 0) return new { success = false, error = "No place matching '" + name + "'. Call with no name to list the types." };
			// found is the full match count, and nearest holds at most max entries. A max of 0 or
			// below still returns the closest match.
			return new
			{
				success = true,
				found = matches.Count,
				nearest = matches.Take(Math.Max(1, max)).Select(m => new
				{
					name = LocName(m.l),
					position = Vec(m.l.m_position),
					distance = Math.Round(m.dist),
					biome = m.l.m_location?.m_biome.ToString(),
					placed = m.l.m_placed
				}).ToList()
			};
		}, 15000);
	}

	[Tool("world/spawn_creature", Description =
		"(cheat) Spawn creatures (prefab name, e.g. Greyling, Troll, Boar) in front of the player. " +
		"Returns their instanceIds; remove them again with world/remove_objects.")]
	public object SpawnCreature(
		[ToolParameter(Description = "Creature prefab name (znetscene/search_prefabs to look one up)")] string name,
		[ToolParameter(Description = "How many (default 1, max 20)")] int amount = 1,
		[ToolParameter(Description = "Star level: 1 = normal, 2 = one star, 3 = two stars")] int level = 1,
		[ToolParameter(Description = "Distance in front of the player in metres (default 5)")] float distance = 5,
		[ToolParameter(Description = "Spawn tamed (default false)")] bool tamed = false)
	{
		return MainThreadDispatcher.RunTool(() =>
		{
			Player player = Player.m_localPlayer;
			if (player == null || ZNetScene.instance == null) return new { success = false, error = "Not in a world." };
			GameObject prefab = ZNetScene.instance.GetPrefab(name);
			if (prefab == null) return new { success = false, error = "No prefab '" + name + "'. Use znetscene/search_prefabs." };
			// Only prefabs with a Character component are accepted, so GetComponent<Character>()
			// on each copy below finds one.
			if (prefab.GetComponent<Character>() == null)
				return new { success = false, error = "'" + name + "' is not a creature. For items use player/give_item." };
			// Clamped to 1..20 and 1..10; the log and the answer report the clamped values.
			amount = Mathf.Clamp(amount, 1, 20);
			level = Mathf.Clamp(level, 1, 10);
			// The origin is distance metres along the player's facing; a negative distance puts it
			// behind the player.
			Vector3 origin = player.transform.position + player.transform.forward * distance;
			var spawned = new List<object>();
			for (int i = 0; i < amount; i++)
			{
				// A single creature goes at the origin; several are spread evenly on a 1.5 m ring
				// around it. An amount of 4 gives angles of 0, 90, 180 and 270 degrees.
				Vector3 offset = amount == 1 ? Vector3.zero : Quaternion.Euler(0, 360f * i / amount, 0) * Vector3.forward * 1.5f;
				Vector3 pos = origin + offset;
				// land on the ground
				if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out float groundY, 1000))
					pos.y = groundY + 0.2f;
				// Each creature faces back toward the player. If GetSolidHeight finds no ground,
				// the ring point's own height is kept.
				GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-player.transform.forward));
				Character c = go.GetComponent<Character>();
				// Level 1 is left to the prefab's default.
				if (level > 1) c.SetLevel(Mathf.Clamp(level, 1, 10));
				if (tamed) c.SetTamed(true);
				// instanceId is Unity's GetInstanceID, the id that world/remove_objects matches
				// against.
				spawned.Add(new { instanceId = go.GetInstanceID(), position = Vec(pos) });
			}
			Log($"world/spawn_creature: {amount} x {name} (level {level}{(tamed ? ", tamed" : "")})");
			return new { success = true, name, level, spawned };
		}, 15000);
	}

	[Tool("world/remove_objects", Description =
		"(cheat) Remove objects from the world by instanceId (creatures spawned for a test, dropped items, ...). " +
		"Never removes the player.")]
	public object RemoveObjects(
		[ToolParameter(Description = "instanceIds, e.g. [123, 456] (the same as a JSON string also works)")] int[] ids = null,
		[ToolParameter(Description = "The same as ids (the name world/spawn_creature answers with)")] int[] instanceIds = null)
	{
		// Both parameters are merged and duplicates dropped: ids [1, 2] with instanceIds [2, 3]
		// give [1, 2, 3].
		var wanted = (ids ?? new int[0]).Concat(instanceIds ?? new int[0]).Distinct().ToList();
		if (wanted.Count == 0)
			return new { success = false, error = "world/remove_objects needs ids, e.g. [123, 456]." };
		return MainThreadDispatcher.RunTool(() =>
		{
			var wantedSet = new HashSet<int>(wanted);
			int removed = 0;
			// Scans every ZNetView in the scene, so only objects that carry one can match; any
			// other id counts as not found.
			foreach (ZNetView z in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
			{
				if (z == null) continue;
				if (!wantedSet.Contains(z.gameObject.GetInstanceID())) continue;
				if (z.GetComponent<Player>() != null) continue; // never the player
				ZNetScene.instance.Destroy(z.gameObject);
				removed++;
			}
			Log($"world/remove_objects: removed {removed} of {wanted.Count}");
			// notFound is wanted minus removed, so it also counts a matching player that was
			// skipped.
			return new { success = true, removed, notFound = wanted.Count - removed };
		}, 15000);
	}

	[Tool("env/status", Description = "Time of day (hour 0-24, day number), current weather, whether time or weather are pinned, and the weather names that can be set.")]
	public object EnvStatus()
	{
		return MainThreadDispatcher.RunTool(() =>
		{
			EnvMan env = EnvMan.instance;
			if (env == null) return new { success = false, error = "Not in a world." };
			EnvSetup current = env.GetCurrentEnvironment();
			// hour is the day fraction times 24, rounded to two places: fraction 0.5 gives 12.
			// weatherPinned is null when no weather is forced, and weathers lists each name once,
			// sorted.
			return new
			{
				success = true,
				hour = Math.Round(env.GetDayFraction() * 24, 2),
				day = env.GetDay(),
				night = EnvMan.IsNight(),
				weather = current != null ? current.m_name : null,
				timePinned = env.m_debugTimeOfDay,
				weatherPinned = string.IsNullOrEmpty(env.m_debugEnv) ? null : env.m_debugEnv,
				weathers = env.m_environments.Select(e => e.m_name).Distinct().OrderBy(n => n).ToList()
			};
		}, 15000);
	}

	[Tool("env/set_time", Description =
		"(cheat) Set the time of day. By default the clock jumps forward to that hour and keeps running " +
		"(like sleeping). pin=true holds it there for repeatable tests (shown time only; pin=false with " +
		"hour -1 releases it).")]
	public object SetTime(
		[ToolParameter(Description = "Hour 0-24 (6 = sunrise, 12 = noon, 22 = night); -1 with pin=false just releases a pinned time")] float hour,
		[ToolParameter(Description = "Hold the time there (default false)")] bool pin = false)
	{
		return MainThreadDispatcher.RunTool(() =>
		{
			EnvMan env = EnvMan.instance;
			if (env == null || ZNet.instance == null) return new { success = false, error = "Not in a world." };
			// Any negative hour only releases a pin and returns the current hour, whatever pin
			// says; the clock itself is left alone.
			if (hour < 0)
			{
				env.m_debugTimeOfDay = false;
				Log("env/set_time: time released");
				return new { success = true, pinned = false, hour = Math.Round(env.GetDayFraction() * 24, 2) };
			}
			// Hours wrap into 0..24 before converting, so 25 gives a fraction of 1/24 and 24 gives
			// 0.
			float fraction = Mathf.Repeat(hour, 24) / 24f;
			if (pin)
			{
				// Pinned: the shown time is held at this fraction, and the network clock is not
				// changed.
				env.m_debugTimeOfDay = true;
				env.m_debugTime = fraction;
			}
			else
			{
				env.m_debugTimeOfDay = false;
				// Network time counts in raw day fractions, not the shown ones, so convert first
				// and jump forward to the next time that hour comes round.
				double day = env.m_dayLengthSec;
				// If the day is 1800 s and GetDay(now) is 10 with now = 19080, hour 6 gives raw
				// 0.15 and a target of 18000 + 270 = 18270. That is already past, so a day is
				// added, giving 20070.
				double now = ZNet.instance.GetTimeSeconds();
				double target = env.GetDay(now) * day + RawFraction(fraction) * day;
				// Jumps forward only: a target at or before now moves to the same hour of the next
				// day, so time never runs back.
				if (target <= now) target += day;
				ZNet.instance.SetNetTime(target);
			}
			Log($"env/set_time: {hour:F1}h{(pin ? " (pinned)" : "")}");
			// The hour returned is the wrapped one, not the one requested.
			return new { success = true, pinned = pin, hour = Math.Round(fraction * 24, 2) };
		}, 15000);
	}

	// Shown day fraction to raw: the shown day 0.25..0.75 spans raw 0.15..0.85,
	// the two nights at the ends take the rest.
	private static double RawFraction(float shown)
	{
		// Piecewise linear, and noon stays noon: shown 0.5 gives 0.15 + 0.25 / 0.5 × 0.7 = 0.5.
		// Hour 6 (shown 0.25) gives 0.15.
		if (shown >= 0.25f && shown <= 0.75f) return 0.15 + (shown - 0.25) / 0.5 * 0.7;
		// Early night: hour 3 (shown 0.125) gives 0.125 / 0.25 × 0.15 = 0.075.
		if (shown < 0.25f) return shown / 0.25 * 0.15;
		// Late night: hour 22 (shown about 0.917) gives 0.85 + 0.667 × 0.15 = 0.95.
		return 0.85 + (shown - 0.75) / 0.25 * 0.15;
	}

	[Tool("env/set_weather", Description = "(cheat) Force a weather (name from env/status, e.g. Clear, Rain, ThunderStorm, Snow, Misty). Empty name goes back to normal weather.")]
	public object SetWeather([ToolParameter(Description = "Weather name; empty = normal weather again")] string name = "")
	{
		return MainThreadDispatcher.RunTool(() =>
		{
			EnvMan env = EnvMan.instance;
			if (env == null) return new { success = false, error = "Not in a world." };
			if (name.Length > 0)
			{
				// Matched without regard to case, then the listed name is stored, so "rain" is
				// saved with the spelling the environment list has.
				EnvSetup match = env.m_environments.FirstOrDefault(e => string.Equals(e.m_name, name, StringComparison.OrdinalIgnoreCase));
				if (match == null)
					return new { success = false, error = "No weather '" + name + "'. Have: " + string.Join(", ", env.m_environments.Select(e => e.m_name).Distinct()) };
				name = match.m_name;
			}
			// An empty name is written as it is, which env/status reports as weatherPinned null.
			env.m_debugEnv = name;
			Log("env/set_weather: " + (name.Length == 0 ? "normal" : name));
			return new { success = true, weather = name.Length == 0 ? "normal" : name };
		}, 15000);
	}

	[Tool("world/save", Description = "Save the world and characters now (like the 'save' console command). Returns once the save has been started; the game shows 'World saved' when done.")]
	public object Save()
	{
		return MainThreadDispatcher.RunTool(() =>
		{
			// Needs both the network instance and a local player.
			if (ZNet.instance == null || Player.m_localPlayer == null) return new { success = false, error = "Not in a world." };
			ZNet.instance.SaveWorldAndPlayerProfiles();
			Log("world/save");
			return new { success = true };
		}, 15000);
	}

	[Tool("player/look_direction", Description =
		"Turn the player and camera to a compass heading and tilt, e.g. to aim a screenshot. Heading: 0 = north " +
		"(+Z), 90 = east (+X). Tilt: 0 = level, positive = up, negative = down. Refuses while the owner is in " +
		"control unless force=true.")]
	public object LookDirection(
		[ToolParameter(Description = "Heading in degrees (0 = north, 90 = east)")] float heading,
		[ToolParameter(Description = "Tilt in degrees (-80 to 80, default 0)")] float tilt = 0,
		[ToolParameter(Description = "Do it even while the owner is steering, in a menu or just used keyboard/mouse (ask them first)")] bool force = false)
	{
		return MainThreadDispatcher.RunTool(() =>
		{
			Player player = Player.m_localPlayer;
			if (player == null) return new { success = false, error = "Not in a world." };
			// OwnerControl decides whether to refuse; its answer is returned unchanged.
			var refusal = OwnerControl.Refusal(player, force, "Turning");
			if (refusal != null) return refusal;
			PlayerLook.Set(player, heading, tilt);
			// The tilt in the answer is clamped to -80..80, while heading is echoed as given.
			return new { success = true, heading, tilt = Math.Max(-80f, Math.Min(80f, tilt)) };
		}, 15000);
	}

	// The place a generated location answers to: its prefab name, or failing that its name.
	private static string LocName(ZoneSystem.LocationInstance l) =>
		l.m_location?.m_prefabName ?? l.m_location?.m_name ?? "?";

	/// <summary>
	/// Null when there is no player; Teleport's last poll turns that into "no player".
	/// </summary>
	private static object Pos(Player player) =>
		player == null ? null : Vec(player.transform.position);
	/// <summary>
	/// Each axis is rounded to 0.1 m.
	/// </summary>
	private static object Vec(Vector3 v) => new { x = Math.Round(v.x, 1), y = Math.Round(v.y, 1), z = Math.Round(v.z, 1) };

	// A ray from above the tallest terrain straight down finds the highest surface over the
	// spot: ground, rock, a piece or the water surface. Rigidbodies and trees are skipped,
	// so the ray goes on below them.
	private static bool TryLandingHeight(float x, float z, out float y)
	{
		// The ray starts at RayStart and runs RayStart + 100 down, to y = -100. Hits are sorted
		// top down because RaycastAll returns them in no set order.
		y = 0;
		ZoneSystem zs = ZoneSystem.instance;
		if (zs == null) return false;
		foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(x, RayStart, z), Vector3.down,
			RayStart + 100, SolidMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
		{
			if (hit.collider.attachedRigidbody != null) continue;        // wood piece, item, ship
			if (hit.collider.GetComponentInParent<TreeBase>() != null) continue; // a tree, not the ground
			// Water lifts the spot: a seabed at 20 with water level 30 gives 30.5, and dry ground
			// at 50 gives 50.5.
			y = Mathf.Max(hit.point.y, zs.m_waterLevel) + 0.5f;
			return true;
		}
		// False when no solid surface lies under the point.
		return false;
	}

	[Tool("player/teleport", Description =
		"(cheat) Teleport the player to a world position. Without a height the player lands on the highest surface there: " +
		"ground, a rock, a roof (not tree tops), or the water surface; give the height to land inside a building. " +
		"Waits until the teleport has finished (far ones load the area first) and returns where the player ended up. Refuses while " +
		"the owner is steering or on a moving ship, in a menu or just used keyboard/mouse, unless force=true.")]
	public object Teleport(
		[ToolParameter(Description = "X coordinate")] float x,
		[ToolParameter(Description = "Z coordinate")] float z,
		[ToolParameter(Description = "Height; leave out to land on top of whatever is there")] float y = float.NaN,
		[ToolParameter(Description = "Do it even while the owner is steering, in a menu or just used keyboard/mouse (ask them first)")] bool force = false)
	{
		// Set inside the main-thread job and read by the polling loop afterwards; the loop starts
		// only once that job has returned.
		bool landLater = false;
		int abandoned = 0; // main thread skips the queued job if the wait below has given up on it
		string sent, owner = null; // owner: who refused, for ownerInControl as OwnerControl.Refusal gives it
		try
		{
			// The job returns null when the teleport was started and an error message otherwise.
			// Any non-null result ends the call before polling.
			sent = MainThreadDispatcher.Run(() =>
			{
			// Atomic read of the flag that the timeout handler below writes, since the two run on
			// different threads.
			if (Interlocked.CompareExchange(ref abandoned, 0, 0) != 0)
				return "abandoned"; // caller has already timed out and moved on
			Player player = Player.m_localPlayer;
			if (player == null) return "No local player (not in a world).";
			// owner keeps the Busy reason so that a refusal can carry ownerInControl.
			var busy = owner = OwnerControl.Busy(player, force);
			if (busy != null)
				return $"Not done: the owner is {busy}. Teleporting would take the character away from them. " +
					   "Ask the owner, then pass force=true to do it anyway.";
			Vector3 from = player.transform.position;
			// A given y is used as it is, with no landing search.
			float height = y;
			if (float.IsNaN(y) && !TryLandingHeight(x, z, out height))
			{
				// Nothing found yet (the area may not be loaded): go up high and set the
				// character down once a landing spot shows.
				height = HighUp;
				// landLater makes the polling loop correct the height once a landing spot is
				// known.
				landLater = true;
			}
			var pos = new Vector3(x, height, z);
			// Drops from high up and moves further than 64 m use the distant teleport.
			bool biggerWorldMove = landLater ||
				Vector3.Distance(new Vector3(from.x, 0, from.z), new Vector3(x, 0, z)) > 64;
			// From (0, 0) to (50, 40) is about 64.03 m on the ground, so the distant teleport is
			// used; to (40, 40), at about 56.6 m, it is not.
			if (!player.TeleportTo(pos, player.transform.rotation, biggerWorldMove))
				return "The game refused (already teleporting, or within 2 s of the last teleport). Try again in a moment.";
			// Logs "ground" in place of the height when the landing will be corrected later.
			Log($"player/teleport: ({from.x:F0}, {from.y:F0}, {from.z:F0}) -> ({x:F0}, {(landLater ? "ground" : height.ToString("F0"))}, {z:F0})");
			return null; // no error: the wait below follows the teleport to the end
			}, 15000);
		}
		catch (TimeoutException)
		{
			// Abandon the queued job: a teleport that lands late would otherwise
			// move the character after this call has already reported failure.
			Interlocked.Exchange(ref abandoned, 1);
			sent = "The game's main thread did not answer in time (loading screen or paused?); the teleport was cancelled.";
		}
		catch (Exception e) { sent = e.GetBaseException().Message; }
		// Refusals carry ownerInControl; other failures, including timeouts and exceptions, do
		// not.
		if (sent != null) return owner != null ? new { success = false, ownerInControl = owner, error = sent } : (object)new { success = false, error = sent };

		// waiting runs off the main thread so the game keeps loading the new area
		Stopwatch sw = Stopwatch.StartNew();
		// Counts height corrections; at most three are made for each teleport.
		int landings = 0;
		// Polls every half second for up to 40 s. Each poll is a short main-thread job with 5000
		// passed as its wait limit, and a poll that times out just tries again.
		while (sw.Elapsed.TotalSeconds < 40)
		{
			System.Threading.Thread.Sleep(500);
			object result;
			try
			{
				result = MainThreadDispatcher.Run<object>(() =>
				{
					Player p = Player.m_localPlayer;
					// Still teleporting: null keeps the loop going.
					if (p != null && p.IsTeleporting()) return null;
					// Corrects only a drop that started high, at most three times, and only while
					// the known ground is more than 2 m below. Within 2 m, the poll reports the
					// position and the call ends.
					if (p != null && landLater && landings < 3 && TryLandingHeight(x, z, out float land)
						&& p.transform.position.y - land > 2f)
					{
						// The character was dropped from high up and a landing spot more than
						// two metres below it is now known: set it down there and reset the
						// highest height since leaving the ground, so the drop does not count as a fall.
						if (_maxAirAltitude == null)
							_maxAirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
						var landPos = new Vector3(x, land, z);
						p.transform.position = landPos;
						// The rigidbody's position and velocity are set too, so the physics body
						// agrees with the transform and carries no fall speed into the new spot.
						Rigidbody rb = p.GetComponent<Rigidbody>();
						if (rb != null) { rb.position = landPos; rb.linearVelocity = Vector3.zero; }
						// Set to the landing height, the height at which the character now stands.
						_maxAirAltitude(p) = land;
						landings++;
						// Returns null so that the next poll checks again whether the character
						// has come to rest.
						return null;
					}
					// Done: the rounded position, or "no player" when there is none; either one
					// ends the loop.
					return Pos(p) ?? "no player";
				}, 5000);
			}
			catch (TimeoutException) { continue; }
			catch (Exception e)
			{
				// the teleport itself went through; only the landing step failed
				return new { success = false, error = "Teleported, but landing failed: " + e.GetBaseException().Message, position = (object)null };
			}
			// seconds is the time spent waiting after the teleport was started, rounded to 0.1 s.
			if (result != null)
				return new { success = true, position = result, seconds = Math.Round(sw.Elapsed.TotalSeconds, 1) };
		}
		// Reached only when, for 40 s, the player was still teleporting, was set down again, or
		// the poll timed out.
		return new { success = false, error = "Still teleporting after 40 s (area slow to load). Check world/status." };
	}
}
