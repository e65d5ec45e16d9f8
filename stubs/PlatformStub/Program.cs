// Stand-in for the Bellario platform, which can't be had here: `-- --urls URL` serves the store service;
// `-- launch FOLDER [options]` serves it too while the store's launcher installs and starts a game.
using PlatformStub;

var store = Store.Load();
if (args.FirstOrDefault() == "launch") return await Launcher.RunAsync(store, args[1..]);
await store.Build(args).RunAsync();
return 0;
