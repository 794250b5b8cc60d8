/*
 * Checks that AppText returns German under the invariant UI culture and English under en-US for
 * the same key.
 */
using System.Globalization;
using PersonalRechnung.Localization;

namespace PersonalRechnung.Tests;

public class TextsTests
{
    [Fact]
    public void Texts_are_German_by_default_and_English_under_en()
    {
        // The UI culture is saved here and restored in finally, so the changed culture does not
        // carry over to other tests.
        var vorher = CultureInfo.CurrentUICulture;
        try
        {
            // The invariant culture selects the German default texts.
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
            Assert.Equal("Kunden", AppText.Get("Menu_Customers"));

            CultureInfo.CurrentUICulture = new CultureInfo("en-US");
            Assert.Equal("Customers", AppText.Get("Menu_Customers"));
        }
        finally
        {
            CultureInfo.CurrentUICulture = vorher;
        }
    }
}
