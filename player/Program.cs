using System;

namespace Player
{
    /// <summary>Starts the host: builds the scene and runs the player loop.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("player: scene not built yet");
            return 0;
        }
    }
}
