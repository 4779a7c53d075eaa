namespace LandeRia.Wpf;

/// <summary>問い合わせ一覧の要約表示。</summary>
public sealed record QuestionEntry(
    Guid ImprovementId, string ScreenName, string ScreenId, DateTime OccurredAtUtc,
    string Category, string Body, string Status, string? AdminReply);

/// <summary>番号付きの印（位置・大きさと本文）。</summary>
public sealed record QuestionMark(int No, double X, double Y, double W, double H, string Text);
