namespace Estaleiro.Sidebar;

/// <summary>Linha inline para sessão nova, entre as sessões da pasta.</summary>
public sealed record NewSessionItem(string ProjectDir);
