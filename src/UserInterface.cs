using UnityEngine;

namespace ValheimStatsLogger
{
    /// <summary>
    /// The plug-in's icon for the HUD's milestone messages. Its art is missing, so Init makes a
    /// blank placeholder sprite.
    /// </summary>
    public static class UserInterface
    {
        public static Sprite StatsLoggerIcon;

        public static void Init()
        {
            Texture2D texture = new Texture2D(64, 64);
            StatsLoggerIcon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }
    }
}
