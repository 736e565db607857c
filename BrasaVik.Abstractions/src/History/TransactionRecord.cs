/*
 * A history entry pairing raw and final text with timing; Id and TimestampUtc get fresh values on
 * each construction.
 */
namespace BrasaVik.Abstractions.History;

public class TransactionRecord
{
    public Guid     Id               { get; set; } = Guid.NewGuid();
    public DateTime TimestampUtc     { get; set; } = DateTime.UtcNow;
    public string   RawTranscription { get; set; } = string.Empty;
    public string   FinalContent     { get; set; } = string.Empty;
    public double   TotalDurationSeconds { get; set; }
    public TransactionStatus Status
    {
        get => Metadata.Status;
        set => Metadata.Status = value;
    }
    public string? TransactionId
    {
        get => Metadata.TransactionId;
        set => Metadata.TransactionId = value;
    }
    /// <summary>
    /// Status and TransactionId have no storage of their own, so replacing this object also
    /// replaces what they report.
    /// </summary>
    public TransactionMetadata Metadata { get; set; } = new();
}
