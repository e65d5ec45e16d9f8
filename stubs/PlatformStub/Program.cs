// Stand-in for the Bellario platform, which can't be had here: `-- --urls URL` serves the store service.
using PlatformStub;

var store = Store.Load();
await store.Build(args).RunAsync();
return 0;
