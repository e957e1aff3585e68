// Stand-in for the game Valheim, written for this project (not the game's code): time of day
// and weather.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class EnvSetup
{
    public string m_name = "";
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public long m_dayLengthSec = 1800;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    private Dictionary<Heightmap.Biome, string[]> m_biomeWeather = new Dictionary<Heightmap.Biome, string[]>();
    private float m_weatherPeriod = 600f;

    private void Awake()
    {
        instance = this;
        var data = WorldData.Current;
        m_dayLengthSec = data.dayLengthSec;
        m_weatherPeriod = data.weatherPeriod;
        m_environments = data.environments.Select(n => new EnvSetup { m_name = n }).ToList();
        m_biomeWeather = data.weather.ToDictionary(kv => (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), kv.Key), kv => kv.Value);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

    public int GetDay() => GetDay(Now());
    public int GetDay(double time) => (int)Math.Floor(time / m_dayLengthSec);

    // The fraction of the day as shown (0.25 sunrise, 0.5 noon, 0.75 sunset): the day's light
    // part takes 70% of the clock, the night the rest. A pinned debug time wins.
    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        double t = Now();
        float raw = (float)((t - Math.Floor(t / m_dayLengthSec) * m_dayLengthSec) / m_dayLengthSec);
        if (raw < 0.15f) return raw / 0.15f * 0.25f;
        if (raw <= 0.85f) return 0.25f + (raw - 0.15f) / 0.7f * 0.5f;
        return 0.75f + (raw - 0.85f) / 0.15f * 0.25f;
    }

    public static bool IsNight()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }

    // The forced weather if one is set, else the weather of the local player's biome, which
    // changes every weather period.
    public EnvSetup GetCurrentEnvironment()
    {
        if (!string.IsNullOrEmpty(m_debugEnv))
        {
            var forced = Find(m_debugEnv);
            if (forced != null) return forced;
        }
        var player = Player.m_localPlayer;
        var biome = player != null ? player.GetCurrentBiome() : Heightmap.Biome.Meadows;
        if (!m_biomeWeather.TryGetValue(biome, out var names) || names.Length == 0)
            return m_environments.FirstOrDefault();
        long period = (long)Math.Floor(Now() / m_weatherPeriod);
        int index = (Utils.StableHash(biome + "/" + period) & 0x7fffffff) % names.Length;
        return Find(names[index]) ?? m_environments.FirstOrDefault();
    }

    private EnvSetup Find(string name) =>
        m_environments.FirstOrDefault(e => string.Equals(e.m_name, name, StringComparison.OrdinalIgnoreCase));
}
