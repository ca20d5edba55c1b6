namespace Dallenex.Windows.Services;

/// <summary>Marque une propriété de <see cref="AppSettings"/> comme NON persistée.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class NonPersistedAttribute : Attribute { }
