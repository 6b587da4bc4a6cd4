namespace Alderel.ProductRuntime;
/// <summary>Thrown when a recorded process no longer lives with that identity.</summary>
public sealed class ProcessGoneException : IOException { public ProcessGoneException() : base("Retained process identity is no longer live.") { } }
