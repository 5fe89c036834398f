/*
 * Sets up the settings and drives the per-frame loop that decides when the coverage shapes are
 * recomputed and shown. Every two seconds the loop checks the config file's write time and reloads
 * it if it changed. While a layer is shown and either the large map is open or the ground layer is
 * on, it recomputes when the world signature changes, when a setting marks it dirty, or when the
 * refresh interval runs out. After that it updates the map tooltip and the ground drawing. With no
 * local player, all of this state is cleared.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BaseCoverage
{
    /// <summary>
    /// BepInEx finds and loads the plugin through this attribute, using the three constants below.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "zenmeria.BaseCoverage";
        public const string Name = "BaseCoverage";
        public const string Version = "1.0.1";

        // The world changes: someone places or removes a piece. Looking for
        // that is cheap, so it happens often; only a real change makes the
        // shapes get rebuilt.
        private const float SignatureInterval = 0.25f;

        // A colour or size edited in the file takes effect without restarting.
        private const float ConfigPollInterval = 2f;

        /// <summary>
        /// Static so the static helpers can log. It is only set in Awake, so it is null before
        /// then.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Static so Coverage and the other static classes can read the current values, as with
        /// Plugin.GridStep and Plugin.SelfCheck.
        /// </summary>
        internal static ConfigEntry<KeyCode> Key;
        internal static ConfigEntry<float> RefreshSeconds;
        internal static ConfigEntry<float> GridStep;
        internal static ConfigEntry<bool> GroundLayer;
        internal static ConfigEntry<float> GroundRadius;
        internal static ConfigEntry<bool> GroundOnTop;
        internal static ConfigEntry<float> PanelScale;
        internal static ConfigEntry<bool> SelfCheck;

        private Hud _hud;
        /// <summary>
        /// Starts true so the first frame that shows a layer computes at once instead of waiting a
        /// full interval.
        /// </summary>
        private bool _dirty = true;
        /// <summary>
        /// These three deadlines start at zero, so the first Update runs the config poll and the
        /// signature check straight away.
        /// </summary>
        private float _nextRefresh;
        private float _nextSignature;
        private float _nextConfigPoll;
        private int _signature;
        /// <summary>
        /// Last seen write time of the config file, used to notice edits made outside the game.
        /// </summary>
        private DateTime _configWrite;

        private void Awake()
        {
            Log = Logger;

            Key = Config.Bind("General", "Key", KeyCode.F7,
                "Cycles the layer: Protection (ground where monsters cannot spawn) -> Range (workbench build range) -> Off.");
            // AcceptableValueRange keeps the value within 0.5 to 10 seconds, so a stray edit
            // cannot make the refresh run constantly or almost never.
            RefreshSeconds = Config.Bind("General", "RefreshSeconds", 1.5f,
                new ConfigDescription("Seconds between recomputes while a layer is shown. Placed or removed pieces also recompute at once.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            GridStep = Config.Bind("General", "GridStep", 1f,
                new ConfigDescription("Spacing of the coverage samples, in metres. Smaller is finer and slower.",
                    new AcceptableValueRange<float>(0.5f, 4f)));

            GroundLayer = Config.Bind("Ground", "Enabled", true,
                "Also draw the current layer on the terrain around you, outside the map.");
            GroundRadius = Config.Bind("Ground", "Radius", 60f,
                new ConfigDescription("Radius of the ground layer around you, in metres.",
                    new AcceptableValueRange<float>(10f, 120f)));
            GroundOnTop = Config.Bind("Ground", "OnTop", true,
                "Draw the ground layer over buildings and plants so they do not hide it. Off: it hides behind them.");

            PanelScale = Config.Bind("Map", "PanelScale", 1f,
                new ConfigDescription("Size of the panel and tooltip on the large map.",
                    new AcceptableValueRange<float>(0.5f, 2.5f)));

            SelfCheck = Config.Bind("Debug", "SelfCheck", false,
                "Compare a few protected/open samples with the game's own test (EffectArea.IsPointInsideArea) and log mismatches.");

            // These settings change what gets computed, so they only mark the state dirty and the
            // next Update recomputes.
            RefreshSeconds.SettingChanged += delegate { _dirty = true; };
            GridStep.SettingChanged += delegate { _dirty = true; };
            GroundLayer.SettingChanged += delegate { _dirty = true; };
            // Radius and OnTop only change how the ground is drawn, so they invalidate Ground3D
            // without recomputing the coverage.
            GroundRadius.SettingChanged += delegate { Ground3D.Invalidate(); };
            GroundOnTop.SettingChanged += delegate { Ground3D.Invalidate(); };
            // Taking the write time now stops the first poll from reloading the file that was just
            // read.
            _configWrite = ConfigWriteTime();

            if (!Sources.Bound)
            {
                Log.LogError("CraftingStation.m_allStations not found in this game version; the Range layer stays empty.");
            }

            _hud = gameObject.AddComponent<Hud>();
        }

        private void Update()
        {
            // Unscaled time keeps the timers running while the game is paused or time is scaled.
            float now = Time.unscaledTime;

            if (now >= _nextConfigPoll)
            {
                _nextConfigPoll = now + ConfigPollInterval;
                ReloadIfEdited();
            }

            // Happens in menus and while loading. Coverage.Clear runs only when the field holds
            // something, so Version is not bumped on every frame without a player.
            if (Player.m_localPlayer == null)
            {
                if (!Coverage.Field.Empty)
                {
                    Coverage.Clear();
                }
                Hover.Clear();
                Ground3D.Hide();
                return;
            }

            KeyCode k = Key.Value;
            // KeyCode.None turns the key off. The Typing check stops the layer from changing while
            // text is being entered.
            if (k != KeyCode.None && ZInput.GetKeyDown(k) && !Typing())
            {
                Coverage.Cycle();
                _dirty = true;
            }

            Minimap map = Minimap.instance;
            bool large = map != null && map.m_mode == Minimap.MapMode.Large;

            if (map != null)
            {
                MapLayer.Ensure(map);
            }

            bool showing = Coverage.Current != Layer.Apagado;
            // Nothing is computed unless something would draw it, which means the large map or the
            // ground layer.
            if (showing && (large || GroundLayer.Value))
            {
                if (now >= _nextSignature)
                {
                    _nextSignature = now + SignatureInterval;
                    int s = Sources.Signature();
                    if (s != _signature)
                    {
                        _signature = s;
                        _dirty = true;
                    }
                }

                // The flag is reset before Refresh. For example, with RefreshSeconds at 1.5, a
                // recompute happens every 1.5 s, plus immediately after any change.
                if (_dirty || now >= _nextRefresh)
                {
                    _dirty = false;
                    _nextRefresh = now + RefreshSeconds.Value;
                    Coverage.Refresh();
                }
            }

            // Outside the large map the tooltip is cleared so a stale one does not linger.
            if (large)
            {
                Hover.Update(map);
            }
            else
            {
                Hover.Clear();
            }

            // The second argument is true while the large map is closed.
            Ground3D.Tick(Player.m_localPlayer, !large);
        }

        private static bool Typing()
        {
            return Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput() || Menu.IsVisible()
                || Chat.instance != null && Chat.instance.HasFocus();
        }

        private DateTime ConfigWriteTime()
        {
            string p = Config.ConfigFilePath;
            // A missing file gives the default time, so a file that reappears counts as an edit.
            return File.Exists(p) ? File.GetLastWriteTimeUtc(p) : default(DateTime);
        }

        private void ReloadIfEdited()
        {
            DateTime w = ConfigWriteTime();
            // Any difference counts, even an older time, so a restored backup also triggers a
            // reload.
            if (w == _configWrite)
            {
                return;
            }
            _configWrite = w;
            Config.Reload();
            Log.LogInfo("Config reloaded");
        }

        /// <summary>
        /// Tears everything down and resets the layer to Apagado before clearing, leaving no shapes
        /// or layer behind.
        /// </summary>
        private void OnDestroy()
        {
            if (_hud != null)
            {
                Destroy(_hud);
            }
            MapLayer.Destroy();
            Ground3D.Destroy();
            Hover.Clear();
            Coverage.Current = Layer.Apagado;
            Coverage.Clear();
        }
    }
}
