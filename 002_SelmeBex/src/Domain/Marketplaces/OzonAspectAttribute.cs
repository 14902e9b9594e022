namespace SelmeBex.Domain.Marketplaces;

/// <summary>Аспект шаблона Ozon: идентификатор и название характеристики.</summary>
public sealed record OzonAspectAttribute(long Id, string Name);
