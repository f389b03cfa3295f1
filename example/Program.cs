/*
 * Command-line host that checks its arguments, reads a manifest file into the provider picked by
 * the first argument, and gives the resulting bundles to the ResourceStorage singleton. It then
 * requests each named resource, and starts one bundle load with progress printing for each bundle
 * that lists one of them. It drives UpdateProvider by hand about every 16 ms, because bundles do
 * their loading in actions subscribed there. The loop runs until no answers are owed or 30 seconds
 * pass. It returns 0 when every answer came, 1 on timeout or an unsupported loader, and 2 on bad
 * usage.
 */
namespace Elravan.Example
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Threading;

    using Common;
    using Rambo.Resources;
    using Resources;
    using UnityEngine;

    /// <summary>
    /// Plays the host: builds a provider, asks the storage for resources and runs the frames.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            ResourceLoaderType loaderType;
            // Needs the loader kind, base url, manifest path and at least one resource name; the
            // kind is parsed ignoring case, so "cdn" is accepted.
            if (args.Length < 4 || !Enum.TryParse(args[0], true, out loaderType))
            {
                Console.WriteLine("usage: <Cdn|Remote> <base url> <manifest file> <resource>...");
                return 2;
            }

            if (loaderType != ResourceLoaderType.Cdn && loaderType != ResourceLoaderType.Remote)
            {
                Console.WriteLine(loaderType + " loaders are not part of this code; use Cdn or Remote.");
                return 1;
            }

            var manifest = new StringBuilder(File.ReadAllText(args[2]));
            var provider = loaderType == ResourceLoaderType.Cdn
                ? (BundleProvider)new Rambo.Resources.CDN.BundleProvider(args[1], manifest, new List<int> { 1, 2, 4 }, new List<float> { 1, 2 })
                : new Rambo.Resources.Remote.BundleProvider(args[1], manifest);
            var bundles = provider.CreateBundleCollection();
            var storage = ResourceStorage.Instance;
            storage.SetBundleCollection(bundles);
            storage.BundleFailed += bundle => Console.WriteLine("bundle " + bundle.Name + " failed, error code " + bundle.ErrorCode);

            // Counts resource answers still owed; each LoadResource callback lowers it once,
            // including the immediate null for a name no bundle lists.
            var waiting = args.Length - 3;
            var progress = new Dictionary<string, float>();
            for (var index = 3; index < args.Length; index++)
            {
                var name = args[index];
                var bundle = bundles.FindByResource(name);
                // Several resources may share one bundle, so the dictionary keeps a bundle from
                // being loaded twice; the starting -1 makes even a first report of 0 count as a
                // change.
                if (bundle != null && !progress.ContainsKey(bundle.Name))
                {
                    progress[bundle.Name] = -1;
                    storage.LoadBundle(bundle.Name, bundleName => Console.WriteLine("bundle " + bundleName + ": loaded"), (bundleName, value) =>
                    {
                        if (progress[bundleName] != value)
                        {
                            progress[bundleName] = value;
                            Console.WriteLine("bundle " + bundleName + ": " + (int)(value * 100) + "%");
                        }
                    });
                }

                storage.LoadResource(name, typeof(UnityEngine.Object), resource =>
                {
                    Console.WriteLine(name + ": " + (resource == null ? "failed" : resource.GetType().Name + " " + resource.name));
                    waiting--;
                });
            }

            // Stops waiting after 30 seconds of Time.time even if answers are still owed.
            var timeLimit = Time.time + 30;
            while (waiting > 0 && Time.time < timeLimit)
            {
                UpdateProvider.Instance.Update();
                Thread.Sleep(16);
            }

            if (waiting > 0)
            {
                Console.WriteLine(waiting + " resource(s) did not answer in time");
                return 1;
            }

            return 0;
        }
    }
}
