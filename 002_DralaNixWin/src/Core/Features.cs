/*
 * Holds two feature switches, both hard-wired off, and the microphone notice text.
 */
namespace DralaNix.Win.Core;

public static class Features
{
    public const string MicNotice = "声音不经灵镜：灵镜只处理画面，声音由会议软件直接用你的麦克风采集。请在会议软件里选择和调节麦克风。";

    public static bool IdleDisconnect => false;

    public static bool AutoBrighten => false;
}
