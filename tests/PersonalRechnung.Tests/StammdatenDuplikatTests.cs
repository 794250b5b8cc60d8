using PersonalRechnung.Core.Stammdaten;

namespace PersonalRechnung.Tests;

public class StammdatenDuplikatTests
{
    [Theory]
    [InlineData("Müller GmbH", "MÜLLER GMBH")]
    [InlineData("Müller GmbH", "Mueller GmbH")]
    [InlineData("Müller GmbH", "Müller  GmbH")]
    [InlineData("Müller GmbH", "Müler GmbH")]
    public void Names_that_differ_only_in_spelling_are_grouped_for_merging(string a, string b)
    {
        // The third, unrelated name must stay on its own. Only the pair may form a group with more
        // than one source.
        var gruppen = DuplikatErkennung.Gruppiere(new[]
        {
            new ZuPruefendesElement<string>("a", a, "Berlin"),
            new ZuPruefendesElement<string>("b", b, "Berlin"),
            new ZuPruefendesElement<string>("c", "Schmidt & Partner", "Berlin"),
        });

        var gruppe = Assert.Single(gruppen, g => g.Quellen.Count > 1);
        // Sorted because the order inside a group is not asserted.
        Assert.Equal(new[] { "a", "b" }, gruppe.Quellen.OrderBy(q => q));
    }
}
