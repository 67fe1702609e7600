namespace Renlato.Windows.Platform;

/// <summary>同意文書一件：種類・版・本文ハッシュ・タイトル・参照先 URL と、同意したかどうか。</summary>
public sealed record ConsentDocument(string Kind, string Version, string BodyHash, string Title, string? Url, bool Accepted);

/// <summary>項目 id 付きで表示する同意の確認項目。</summary>
public sealed record ConsentCheckbox(string Id, string Text);
