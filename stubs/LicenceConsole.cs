// Stand-in for the vendor's licence console (the app's OwnerApi). It is not rebuilt: both calls
// the app makes are always refused, with the console's error shape. Nothing makes it accept.
using System.Text.Json;

namespace DirectPay.Stubs;

public static class LicenceConsole
{
    public const string Refusal = "This licence key was not accepted by the licence console.";

    public static Reply Handle(string method, string path) =>
        method == "POST" && path is "/api/v1/activate" or "/api/v1/sync"
            ? new Reply(401, JsonSerializer.Serialize(new { error = Refusal }))
            : new Reply(404, JsonSerializer.Serialize(new { error = "Not found." }));
}
