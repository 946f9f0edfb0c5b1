/*
 * Holds the fixed list of games the application offers, each with an id, name, image path and
 * file. The Old flag separates games run as external executables from scripted games shown inside
 * the application. GetById finds a game by its id.
 */
using System.Linq;

namespace ObnoTec
{
    public class Game
    {
        public string Id { get; }
        public string Name { get; }
        public string Image { get; }
        public string File { get; }
        public bool Old { get; }

        /// <summary>
        /// For entries with old set, File is an executable name resolved under the Games2 folder;
        /// for the others, the whole Game is passed to the in-app game screen.
        /// </summary>
        public static readonly Game[] Games = new Game[]
        {
            new Game("bunny", "BunnyGame", "/Images/Games/Bunny.png", "bunny", old : false),
            new Game("plane", "PlaneGame", "/Images/Games/Plane.png", "plane", old : false),
            new Game("yacht", "YachtGame", "/Images/Games/Yacht.png", "yacht", old : false),
            new Game("rose", "RoseGame", "/Images/Games/Rose.png", "rose", old : false),
            new Game("rose_r", "RoseRelaxationGame", "/Images/Games/RoseRelaxation.png", "rose_r", old : false),
            new Game("snake", "SnakeGame", "/Images/Games/Snake.png", "snake.exe", old : true),
            new Game("plane1", "Plane1Game", "/Images/Games/Plane1.png", "plane1.exe", old : true),
            new Game("plane2", "Plane2Game", "/Images/Games/Plane2.png", "plane2.exe", old : true),
        };

        /// <summary>
        /// Returns null for an unknown id and throws if two entries share an id, so ids must stay
        /// unique.
        /// </summary>
        public static Game GetById(string id)
        {
            return Games.SingleOrDefault(g => g.Id == id);
        }

        public Game(string id, string name, string image, string file, bool old = false)
        {
            Id = id;
            Name = name;
            Image = image;
            this.File = file;
            this.Old = old;
        }
    }
}
