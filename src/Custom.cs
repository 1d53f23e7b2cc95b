/*
 * Holds constants shared across the module: the accepted screen ratio range, the 720x1280 target
 * resolution, the render frame rate, font resource paths, a UI resource path and the analytics
 * identifiers that GA.Init passes to TalkingDataGA.OnStart.
 */
using System.Collections.Generic;

namespace Module
{
    /// <summary>
    /// 支持的频率 30 60
    /// 支持的旋转 0 90 180 270
    /// </summary>
    public static class Custom
    {
        /// <summary>
        /// 屏幕比例范围
        /// </summary>
        public const float MinFactor = 9.0f/16.0f;

        /// <summary>
        /// Upper bound of the ratio range, roughly 2/3; MinFactor is 0.5625 (9/16), so 720/1280
        /// sits exactly at the lower bound.
        /// </summary>
        public const float MaxFactor = 0.6667f;

        /// <summary>
        /// 屏幕宽度
        /// </summary>
        public const int PixelWidth = 720;

        /// <summary>
        /// 屏幕高度
        /// </summary>
        public const int PixelHeight = 1280;

        /// <summary>
        /// 渲染帧率
        /// </summary>
        public const int FrameRate = 30;

        public const string DefaultFont = "Fonts/SIMKAI_0";

        /// <summary>
        /// Maps font display names to resource paths; the first entry reuses DefaultFont, so
        /// changing that constant changes it too.
        /// </summary>
        public static readonly Dictionary<string, string> Fonts = new Dictionary<string, string>
        {
            {"楷体", DefaultFont},
            {"方正新舒体简体", "Fonts/FZNSTJW"},
        };

        public const string GlobalModalWaiting = "ui://#通用/模式等待";

        public const string GAAppId             = "YOUR_TALKINGDATA_APP_ID";
        public const string GAChannelId         = "Self";
    }
}
