using System.Text.Json;

namespace LiveCoachAI.Windows;

/// <summary>
/// The host's consent to local capture: it is asked once, and the answer "yes" is kept in
/// privacy-consent.json under the app root.
/// </summary>
internal static class LocalPrivacySettings
{
    private const string Notice =
        "轻量版直播教练只在本机采集：直播窗口截图、系统扬声器与麦克风音频、直播页公开的评论与数据，" +
        "全部保存在程序目录的 captures 文件夹。生成提醒时，只把整理后的文字信息发送给你配置的大模型；" +
        "截图只交给本机视觉模型（启用时）。删除 captures 文件夹即可清除本地记录。\n\n是否同意以上本地采集方式？";

    public static string ConsentPath => Path.Combine(AppPaths.ResolveAppRoot(), "privacy-consent.json");

    public static void ShowIfNeeded(IWin32Window owner)
    {
        if (File.Exists(ConsentPath))
        {
            return;
        }

        var answer = MessageBox.Show(owner, Notice, "本地隐私设置", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (answer == DialogResult.Yes)
        {
            File.WriteAllText(ConsentPath, JsonSerializer.Serialize(new { accepted = true, acceptedAtUtc = DateTime.UtcNow }));
        }
    }
}
