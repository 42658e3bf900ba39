/*
 * Runs one Post call chosen by the first argument and passes the later arguments through by
 * position. Messaging jobs print the gateway's status code and body, then exit 0 whatever that
 * status is. Vision jobs print the JSON they get back. An unknown or missing job prints the job
 * list and exits 1. Any exception, including one from a missing required argument, prints only its
 * message and exits 1.
 */
using Post.AllSys;
using Post.Bee;
using Post.SMMControl;
using Post.SMSEgypt;
using Post.Vision;
using Post.WhatsApp;

// One case per call that Post offers: dotnet run --project example -- JOB ARGS...
string Arg(int i) => i < args.Length ? args[i] : null;

try
{
    HttpResponseMessage response;
    // Arg(0) is null when no arguments are given, so that case falls to default.
    switch (Arg(0))
    {
        case "allsys":
            // The file path at position 4 is optional; without it, both the file name and its
            // Base64 content are sent as null.
            var file = Arg(4);
            response = await AllSysInterceptor.SendMessage(args[1], args[2], args[3],
                file == null ? null : Path.GetFileName(file),
                file == null ? null : Convert.ToBase64String(File.ReadAllBytes(file)));
            break;
        case "bee-text":
            response = await BeeInterceptor.SendMessage(args[1], args[2], args[3], args[4]);
            break;
        case "bee-document":
            response = await BeeInterceptor.SendDocument(args[1], args[2], args[3], args[4], args[5]);
            break;
        case "smm-text":
            response = await SMMControlInterceptor.SendMessage(args[1], args[2], args[3], args[4]);
            break;
        case "smm-media":
            // This is the same method as smm-text, with a fifth argument for the media URL.
            response = await SMMControlInterceptor.SendMessage(args[1], args[2], args[3], args[4], args[5]);
            break;
        case "smsegypt":
            response = await SMSEgyptInterceptor.SendMessage(args[1], args[2], args[3], args[4], args[5]);
            break;
        case "whatsapp-text":
            response = await WhatsAppInterceptor.SendTextMessage(args[1], args[2], args[3], args[4]);
            break;
        case "whatsapp-document":
            response = await WhatsAppInterceptor.SendDocument(args[1], args[2], args[3], args[4], args[5], args[6]);
            break;
        case "shutter":
        case "upvc":
            var image = File.ReadAllBytes(args[1]);
            // Only a .png ending, in any letter case, gives image/png; .jpg and every other ending
            // are sent as image/jpeg.
            var contentType = args[1].EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
            Console.WriteLine(args[0] == "shutter"
                ? await VisionFormReader.ReadShutterFormJsonAsync(image, contentType, Arg(2), Arg(3), Arg(4))
                : await VisionFormReader.ReadUpvcFormJsonAsync(image, contentType, Arg(2), Arg(3), Arg(4)));
            return 0;
        case "parse-ocr":
            Console.WriteLine(VisionFormReader.ParseShutterOcrTextToJson(File.ReadAllText(args[1])));
            return 0;
        default:
            Console.Error.WriteLine("jobs: allsys, bee-text, bee-document, smm-text, smm-media, smsegypt, whatsapp-text, whatsapp-document, shutter, upvc, parse-ocr (see README.md)");
            return 1;
    }

    Console.WriteLine((int)response.StatusCode);
    Console.WriteLine(await response.Content.ReadAsStringAsync());
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
