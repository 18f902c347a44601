/*
 * Binds the HUD display settings from the BepInEx config into static entries, resets several of
 * them once when the stored config version is below 5, and then attaches the HUD behaviour
 * component. The static entries stay null until Load runs.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Configuration;

namespace TeammateHUD
{
    [BepInPlugin(GUID, "Teammate HUD", "0.6.4")]
    public class Plugin : BasePlugin
    {
        public const string GUID = "gtfo.teammatehud";

        /// <summary>
        /// Set from the plugin's Log so that static code can write to it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource LogSource;
        internal static ConfigEntry<string> ToggleKey;
        internal static ConfigEntry<float> Scale;
        internal static ConfigEntry<float> FontSize;
        internal static ConfigEntry<float> OffsetX;
        internal static ConfigEntry<float> OffsetY;
        internal static ConfigEntry<float> RowHeight;
        internal static ConfigEntry<float> Opacity;
        internal static ConfigEntry<bool> ShowHeaders;

        public override void Load()
        {
            LogSource = Log;
            ToggleKey  = Config.Bind("Display", "ToggleKey", "X",
                "按键切换 HUD 显示/隐藏 (KeyCode 名称, 如 X)");
            Scale      = Config.Bind("Display", "Scale", 1f, "整体缩放 (1 = 原始大小)");
            FontSize   = Config.Bind("Display", "FontSize", 20f, "基准字号, 最终字号 = FontSize * Scale");
            OffsetX    = Config.Bind("Display", "OffsetX", 40f, "HUD 左边距");
            OffsetY    = Config.Bind("Display", "OffsetY", 300f, "HUD 上边距");
            RowHeight  = Config.Bind("Display", "RowHeight", 35f, "基准行高, 最终行高 = RowHeight * Scale");
            Opacity    = Config.Bind("Display", "Opacity", 1f, "整体不透明度 0-1");
            ShowHeaders = Config.Bind("Display", "ShowHeaders", true, "是否显示 HP/PRI/SEC/TOOL/RES 小标题");

            // 配置版本迁移: 仅在 ConfigVersion 缺失/过旧时重置
            var configVersion = Config.Bind("Meta", "ConfigVersion", 0,
                "内部配置版本, 请勿手动修改");
            // A new config binds ConfigVersion with its default 0, so this reset runs on first
            // launch and then stores 5 so it is skipped afterwards. OffsetX, OffsetY, Opacity and
            // ShowHeaders are not reset.
            if (configVersion.Value < 5)
            {
                Scale.Value     = 1f;
                FontSize.Value  = 20f;
                RowHeight.Value = 35f;
                ToggleKey.Value = "X";
                configVersion.Value = 5;
                Log.LogInfo("Teammate HUD config migrated to v5 (toggle = X)");
            }

            // Added after binding and migration, so the component starts with the final values.
            AddComponent<TeammateHudBehaviour>();
            Log.LogInfo("Teammate HUD loaded (toggle: " + ToggleKey.Value + ")");
        }
    }
}
