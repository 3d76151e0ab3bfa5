/*
 * Generates codes through the main page as a user would, then reads the resulting PNG back with
 * QrImage to check its payload, colours, margin and logo. It also checks token spending and
 * generations that are refused or fail. Most tests start with app.NewDay, which zeroes this
 * device's used tokens locally and on the server. They then pick a data type and fill its fields.
 * Generate clears the shown image and waits until the page shows a file image again, so each
 * result belongs to that call. Tests that change shared state, such as the language, the margin
 * slider or the logo, put it back, because every test runs against the same app.
 */
using CommunityToolkit.Maui.Views;
using SkiaSharp;

namespace QrXpress.Tests;

using static OnMainPage;

[Collection("app")]
public class GenerateTests(RunningApp app)
{
    [Fact]
    public void GeneratingSpendsOneTokenAndShowsTheCode()
    {
        // Starting from zero used tokens means the label must read 1/3 after a single generation.
        app.NewDay();
        Pick("dataTypeImageButton", "Simple Text");
        Set("simpleTextEntry", "Hello QrXpress");

        var file = Generate();

        Assert.Equal("Hello QrXpress", QrImage.Read(file));
        // "1/3" means one of the three daily tokens is used. The label is polled because it may
        // update after the image appears.
        RunningApp.WaitFor(() => View<Label>("genTokenLabel").Text == "1/3");
        // The spend must show both on the server row and in the local database.
        Assert.Equal(1, app.RemoteUsedTokens());
        Assert.Equal(1, app.LocalUser().used_gen_tokens);
    }

    [Fact]
    public void EachDataTypeGivesItsPayload()
    {
        app.NewDay();
        Pick("dataTypeImageButton", "Contact Number");
        Set("contactNameEntry", "Ann");
        Set("contactNumberEntry", "+33 6 12");
        Set("contactEmailEntry", "ann@example.org");
        // The contact fields come out as vCard lines joined by \n, in the order N, TEL, EMAIL.
        Assert.Equal("BEGIN:VCARD\nVERSION:3.0\nN:Ann\nTEL:+33 6 12\nEMAIL:ann@example.org\nEND:VCARD", QrImage.Read(Generate()));

        Pick("dataTypeImageButton", "Email");
        Set("email_recipientEditor", "bob@example.org");
        Set("email_smsEditor", "A&B?");
        // The subject is optional: left untouched, it is empty.
        Assert.Equal("mailto:bob@example.org?subject=&body=A%26B%3F", QrImage.Read(Generate()));

        Pick("dataTypeImageButton", "Website URL");
        Pick("httpButton", "http://");
        Set("simpleTextEntry", "example.org");
        Assert.Equal("http://example.org", QrImage.Read(Generate()));

        // The three generations so far (contact, email, website) used up the day's three tokens,
        // so the count is reset before the last two.
        app.NewDay();
        Pick("dataTypeImageButton", "SMS");
        Set("smsNumberEntry", "0612");
        Set("email_smsEditor", "On my way");
        // Spaces in the SMS body are encoded as %20.
        Assert.Equal("sms:0612?body=On%20my%20way", QrImage.Read(Generate()));

        Pick("dataTypeImageButton", "Wifi Credentials");
        Set("wifi_ssidEntry", "Home");
        Set("wifi_passwordEntry", "secret");
        Assert.Equal("WIFI:T:WPA;S:Home;P:secret;;", QrImage.Read(Generate()));
    }

    [Fact]
    public void FrenchCustomDataIsGenerated()
    {
        app.NewDay();
        ChooseLanguage("france_96.png");
        try
        {
            // The item is picked by its French name, so the list must already be translated for
            // the pick to match.
            Pick("dataTypeImageButton", "Donnée Inédite");
            Set("customDataEntry", "données");
            Assert.Equal("données", QrImage.Read(Generate()));
        }
        finally
        {
            ChooseLanguage("usa_96.png");
        }
    }

    [Fact]
    public void FrenchColourNamesDrawTheirColours()
    {
        app.NewDay();
        ChooseLanguage("france_96.png");
        try
        {
            Pick("dataTypeImageButton", "Texte Simple");
            Set("simpleTextEntry", "kaki");
            Pick("foregroundImageButton", "Kaki foncé");
            Pick("backgroundImageButton", "Gris ardoise (US)");

            // These are the two most-used colours in the image, whichever of the modules or the
            // background covers more pixels.
            var colours = QrImage.Colors(Generate()).Take(2);

            // These are the RGB values expected for the picked foreground and background names.
            Assert.Contains(new SKColor(0xBD, 0xB7, 0x6B), colours);
            Assert.Contains(new SKColor(0x70, 0x80, 0x90), colours);
        }
        finally
        {
            ChooseLanguage("usa_96.png");
            // With no content the picks below restore the colours without a redraw.
            Set("simpleTextEntry", "");
            Pick("foregroundImageButton", "Black");
            Pick("backgroundImageButton", "White");
        }
    }

    [Fact]
    public void NormalMarginIsDrawnInTheMarginColourOnEverySide()
    {
        app.NewDay();
        Pick("dataTypeImageButton", "Simple Text");
        Set("simpleTextEntry", "framed");
        // Only with the normal-margin box ticked is the margin drawn in the margin colour.
        RunningApp.Ui(() => View<CheckBox>("normalCheckBox").IsChecked = true);
        Pick("marginColorImageButton", "Red");
        Pick("backgroundImageButton", "Yellow");
        RunningApp.Ui(() => View<Slider>("marginSlider").Value = 20);

        var file = Generate();

        Assert.Equal("framed", QrImage.Read(file));
        using var code = SKBitmap.Decode(file);
        // Counts red pixels from an edge inward, one step of (dx, dy) at a time, until the first
        // pixel that is not red. It returns 0 when the edge pixel itself is not red.
        int Red(int x, int y, int dx, int dy)
        {
            int n = 0;
            while (code.GetPixel(x + n * dx, y + n * dy) == SKColors.Red)
                n++;
            return n;
        }
        // Measures the left, right, top and bottom margins from the middle of each edge.
        int[] margins = { Red(0, code.Height / 2, 1, 0), Red(code.Width - 1, code.Height / 2, -1, 0), Red(code.Width / 2, 0, 0, 1), Red(code.Width / 2, code.Height - 1, 0, -1) };
        // Every side must have some red, and no two sides may differ by more than one pixel. For
        // example 12, 13, 12, 12 passes and 12, 14, 12, 12 fails. The message lists the four
        // widths.
        Assert.True(margins.Min() > 0 && margins.Max() - margins.Min() <= 1, string.Join(", ", margins));
        // The background is checked among the top three colours, because the red margin can
        // outnumber it.
        Assert.Contains(SKColors.Yellow, QrImage.Colors(file).Take(3));
        // The margin goes back to 0 so later tests draw without it.
        RunningApp.Ui(() => View<Slider>("marginSlider").Value = 0);
    }

    [Fact]
    public void AfterAFailedGenerationGenerateWorksOnceTheServerIsBack()
    {
        app.NewDay();
        Pick("dataTypeImageButton", "Simple Text");
        Set("simpleTextEntry", "retry");
        Servers.StopDatabase();
        try
        {
            // Waiting for the counters keeps the click from being refused as "syncing" before the
            // database is even reached.
            WaitForTheCounters();
            RunningApp.Click(Main, "genButton");
            // A 60-second limit is used instead of the default 30, to leave room for the failing
            // server calls.
            RunningApp.WaitFor(() => RunningApp.Shown("[toast] Generation failed. Please check your internet connection or try later."), 60);
        }
        finally
        {
            // The server is restarted even if the failure was never shown, so later tests are not
            // left without a database.
            Servers.Start();
        }

        Assert.Equal("retry", QrImage.Read(Generate()));
    }

    [Fact]
    public void ColoursGradientMarginAndLogoAreDrawnAndTheCodeStillReads()
    {
        app.NewDay();
        Pick("dataTypeImageButton", "Simple Text");
        Set("simpleTextEntry", "styled");
        Pick("foregroundImageButton", "Navy");
        Pick("backgroundImageButton", "Yellow");
        RunningApp.Ui(() => View<Slider>("marginSlider").Value = 20);
        RunningApp.Ui(() => View<CheckBox>("gradientCheckBox").IsChecked = true);
        // Ticking the gradient box opens a list popup for the gradient kind. Assert.Single checks
        // that exactly one such popup opened.
        var popup = RunningApp.OpenPopup<DataPopup>();
        Assert.Single(RunningApp.Ui(() => Popup.OpenPopups.OfType<DataPopup>().ToList()));
        RunningApp.Ui(() => RunningApp.View<CollectionView>(popup, "DataCollectionView").SelectedItem = "Radial");
        string logo = Path.Combine(Directory.CreateTempSubdirectory().FullName, "logo.png");
        using (var bitmap = new SKBitmap(64, 64))
        {
            bitmap.Erase(SKColors.Red);
            File.WriteAllBytes(logo, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        // The logo is a 64×64 solid red PNG, so any red in the result comes from the logo.
        PickLogo(logo);

        var file = Generate();

        Assert.Equal("styled", QrImage.Read(file));
        var colours = QrImage.Colors(file);
        Assert.Contains(SKColors.Navy, colours.Take(3));
        Assert.Contains(SKColors.Yellow, colours.Take(3));
        // Red is searched among all the colours, not the top three, because the logo covers only a
        // small area.
        Assert.Contains(SKColors.Red, colours);
        // The logo is removed so later codes are drawn without it.
        RemoveLogo();
    }

    [Fact]
    public void ALogoIsTurnedByItsExifOrientation()
    {
        app.NewDay();
        Pick("dataTypeImageButton", "Simple Text");
        Set("simpleTextEntry", "turned");
        RunningApp.Ui(() => View<CheckBox>("normalCheckBox").IsChecked = true);
        // A photo taken sideways: red on its left, blue on its right, EXIF orientation 6 (turn 90° clockwise).
        using var photo = new SKBitmap(64, 32);
        using (var canvas = new SKCanvas(photo))
        {
            canvas.DrawRect(0, 0, 32, 32, new SKPaint { Color = SKColors.Red });
            canvas.DrawRect(32, 0, 32, 32, new SKPaint { Color = SKColors.Blue });
        }
        // The encoded JPEG carries no orientation of its own.
        var jpeg = photo.Encode(SKEncodedImageFormat.Jpeg, 100).ToArray();
        byte[] exif = { 0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0,
            1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, 6, 0, 0, 0, 0, 0, 0, 0 };
        string logo = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sideways.jpg");
        // The prepared segment is spliced in after the first two bytes of the encoded JPEG.
        File.WriteAllBytes(logo, jpeg.Take(2).Concat(exif).Concat(jpeg.Skip(2)).ToArray());
        PickLogo(logo);

        var file = Generate();

        using var code = SKBitmap.Decode(file);
        // Gives the average row index of the pixels that pass the colour test, so a lower value
        // means higher in the image. Average throws if no pixel matches.
        double Row(Func<SKColor, bool> colour) => Enumerable.Range(0, code.Height).SelectMany(y => Enumerable.Range(0, code.Width).Where(x => colour(code.GetPixel(x, y))).Select(x => (double)y)).Average();
        // The thresholds are loose to allow for JPEG colour shift. After a quarter turn clockwise
        // the left half ends up on top, so red must average above blue.
        Assert.True(Row(c => c.Red > 200 && c.Blue < 60) < Row(c => c.Blue > 200 && c.Red < 60), "red is above blue once turned");
        RemoveLogo();
    }

    [Fact]
    public void AColourPickedAfterGeneratingRedrawsTheSameContent()
    {
        app.NewDay();
        Pick("dataTypeImageButton", "Simple Text");
        Set("simpleTextEntry", "again");
        Generate();

        // Shows clears the current image first, so the file returned comes from the redraw the
        // pick sets off.
        var file = Shows(() =>
        {
            RunningApp.Ui(() => View<ImageButton>("foregroundImageButton").SendClicked());
            var popup = RunningApp.OpenPopup<DataPopup>();
            Assert.True(RunningApp.Ui(() => RunningApp.View<Label>(popup, "titleLabel") is { IsVisible: true, Text: "Suggestions" }));
            RunningApp.Ui(() => RunningApp.View<CollectionView>(popup, "DataCollectionView").SelectedItem = "DarkGreen");
        });

        Assert.Equal("again", QrImage.Read(file));
        Assert.Contains(SKColors.DarkGreen, QrImage.Colors(file).Take(2));
    }

    [Fact]
    public void ASliderMovedAfterGeneratingRedrawsAtTheChosenLevel()
    {
        app.NewDay();
        Pick("dataTypeImageButton", "Simple Text");
        Set("simpleTextEntry", "slide");
        Pick("errorCorrectionImageButton", "H (High)");
        Generate();

        // Drag start and drag completion are sent around the value change, as a real drag would
        // send them. The test expects a redraw once the drag completes.
        var file = Shows(() => RunningApp.Ui(() =>
        {
            var slider = View<Slider>("cornerSlider");
            ((ISliderController)slider).SendDragStarted();
            slider.Value = 10;
            ((ISliderController)slider).SendDragCompleted();
        }));

        Assert.Equal("slide", QrImage.Read(file));
        Assert.Equal("10", RunningApp.Ui(() => View<Label>("cornerValueLabel").Text));
        // "2/3" shows that the redraw spent a second token after the first generation.
        RunningApp.WaitFor(() => View<Label>("genTokenLabel").Text == "2/3");
    }

    [Fact]
    public void AtTheDailyLimitGenerateIsRefusedAndSpendsNothing()
    {
        // With all three tokens already used, the next generation is at the daily limit.
        app.NewDay(used: 3);
        Pick("dataTypeImageButton", "Simple Text");
        Set("simpleTextEntry", "one too many");

        RunningApp.Click(Main, "genButton");

        RunningApp.WaitFor(() => RunningApp.Shown("[toast] You reached your daily QR code generation limit."));
        // Neither the server count nor the local count may rise above 3.
        Assert.Equal(3, app.RemoteUsedTokens());
        Assert.Equal(3, app.LocalUser().used_gen_tokens);
    }

    [Fact]
    public void MissingTypeOrFieldIsToldAndNothingIsGenerated()
    {
        app.NewDay();
        // Clearing the data type text stands in for having no type chosen.
        RunningApp.Ui(() => View<Editor>("dataTypeEntry").Text = "");
        RunningApp.Click(Main, "genButton");
        RunningApp.WaitFor(() => RunningApp.Shown("[alert] Error 🚫 | Please choose a data type"));

        Pick("dataTypeImageButton", "Wifi Credentials");
        Set("wifi_ssidEntry", "Home");
        Set("wifi_passwordEntry", "");
        RunningApp.Click(Main, "genButton");

        RunningApp.WaitFor(() => RunningApp.Shown("[alert] Error 🚫 | Please fill in all wifi credential fields"));
        // Neither refused attempt spent a token on the server.
        Assert.Equal(0, app.RemoteUsedTokens());
    }
}
