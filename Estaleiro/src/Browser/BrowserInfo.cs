namespace Estaleiro.Browser;

/// <summary>
/// O que a página Navegador das configurações mostra: o endereço CDP que as sessões recebem, o
/// dev-browser (null quando não está instalado) e a pasta do perfil do navegador.
/// </summary>
public sealed record BrowserInfo(string Endpoint, string? DevBrowserCli, string DataDir);
