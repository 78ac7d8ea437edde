namespace LearningUtils.Controls;

/// <summary>
/// 笔记本问答的 Markdown——上下文里所有 TextBlock 的公用排版常量。
///
/// <para>
/// 正文固定字号；标题从该常量按倍数派生：H1 = 1.4×、H2 = 1.2×、H3 = 1.05×，其余 = 1.0×。
/// </para>
/// </summary>
public static class ChatTypography
{
    /// <summary>对话气泡 / Markdown 排版的固定字号（不跟窗口缩放）。</summary>
    public const double FontSize = 14;

    /// <summary>标题字号（1: 1.4× / 2: 1.2× / 3: 1.05×）——其他级别返回正文字号。</summary>
    public static double Heading(int level) => FontSize * level switch
    {
        1 => 1.4,
        2 => 1.2,
        3 => 1.05,
        _ => 1.0
    };
}
