/*
 * Entry point that initializes AppKit and then runs the application event loop.
 */
using AppKit;
using RendaNor.Services;

namespace RendaNor
{
    static class MainClass
    {
        static void Main(string[] args)
        {
            NSApplication.Init();
            NSApplication.Main(args);
        }
    }
}
