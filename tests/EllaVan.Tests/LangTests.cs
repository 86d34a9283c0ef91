using ZalnoBex;
using Xunit;

namespace EllaVan.Tests;

// Lang is static: the language cases share one class so xunit runs them one after another.
public class LangTests
{
    [Fact]
    public void TranslatesThroughTheEmbeddedTable()
    {
        Lang.Init("en");
        Assert.Equal("Your server (optional)", Lang.T("Seu servidor (opcional)"));
        Assert.Equal(" read / ", Lang.T(" leit / "));
        // Spliced from two keys around a name, as the Ping tab's DNS tip is.
        Assert.Equal("Tip: Google 8.8.8.8 answered faster. Switching your DNS to it can speed up loading.",
            Lang.T("Dica: o Google 8.8.8.8 respondeu mais rápido. Trocar seu DNS para ele pode acelerar o carregamento."));
        Assert.Equal("12 ms", Lang.T("12 ms"));

        Lang.Init("es");
        Assert.Equal("Tu servidor (opcional)", Lang.T("Seu servidor (opcional)"));
    }

    [Fact]
    public void TextWithNoKeyComesBackAndIsRecordedMissing()
    {
        Lang.Init("en");
        Assert.Equal("Xablau inexistente", Lang.T("Xablau inexistente"));
        Assert.Contains("Xablau inexistente", Lang.Missing);
    }
}
