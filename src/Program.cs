namespace StorageHero
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // The using block disposes the game after Run returns, releasing its resources.
            using (StorageHero game = new StorageHero())
            {
                game.Components.Add(new VirtualController(game));
                // Run blocks until the game exits.
                game.Run();
            }
        }
    }
}
