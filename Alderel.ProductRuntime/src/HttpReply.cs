namespace Alderel.ProductRuntime;
/// <summary>One HTTP answer; Headers holds the upstream header lines to pass on, if any.</summary>
public sealed record HttpReply(int Status, byte[] Body, string ContentType) { public IReadOnlyList<KeyValuePair<string, string>>? Headers { get; init; } }
