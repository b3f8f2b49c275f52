// A stand-in for the licence server, which cannot be had. It answers every call that
// WellaliaOnlineActivationClient makes, in the protocol's records, and always refuses: it issues
// no licence, key, account, session or code, reports no update and reports cloud backup as not
// enabled unless a test enables it for its own key (CloudStorage.Enable), in which case it stores,
// lists, serves back and deletes the uploaded files in memory. Start it with
//     dotnet run --project stubs/LicenseServer [--urls http://127.0.0.1:5088]
// and point the program at it with WELLALIA_LICENSE_ACTIVATION_URL=http://127.0.0.1:5088/api/licensing/activate
// and WELLALIA_ALLOW_LOCAL_SERVER=1. Tests start it in-process with LicenseServerStandIn.StartAsync.
await LicenseServer.LicenseServerStandIn.Build(args).RunAsync();
