namespace GarriRa.Prompts;

/// <summary>One prompt example: a dictated input and its rendering in the friendly and the business style.</summary>
internal sealed record StyleExample(string Input, string Friendly, string Business);
