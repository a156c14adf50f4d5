namespace SolteDex.Tests;

public class MainPageTests
{
    [Fact]
    public void WithoutConnectionThePromptAsksToConfigure()
    {
        using Phone phone = new();
        var screens = phone.Run();
        Assert.Contains("Vous devez configurer votre connexion", screens[0]);
    }
}
