namespace Renlato.Windows.Platform;

/// <summary>Outcome of one send run: a receipt means delivery was confirmed; otherwise whether the accepted time reaches the minimum.</summary>
public sealed record SendResult(ReceiptInfo? Receipt, bool MinimumReached, int Uploaded, long AcceptedActiveMs, long MinimumActiveMs);
