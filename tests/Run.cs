using AllAlliesEmote;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

// The plug-in and the game's statics are one per process, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
    // Loads the plug-in once through the host, and starts each test on a new stage with the default settings.
    public static class Run {
        static Run() => Host.LoadPlugin();

        public static Stage New(bool secondPlayer = false) {
            AllAlliesEmotePlugin.alliesEmote.Value = AllAlliesEmotePlugin.fallbackDance.Value = true;
            AllAlliesEmotePlugin.allyAudio.Value = false;
            return new Stage(secondPlayer);
        }

        public static BoneMapper Mapper(CharacterBody body) => Program.Mapper(body);
        public static string Clip(CharacterBody body) => Program.Clip(Mapper(body));

        public static string Log(System.Action act) {
            var console = new System.IO.StringWriter();
            var stdout = System.Console.Out;
            System.Console.SetOut(console);
            try { act(); } finally { System.Console.SetOut(stdout); }
            return console.ToString();
        }
        public static float Time(CharacterBody body) => Mapper(body).a2.GetCurrentAnimatorStateInfo(0).normalizedTime;
    }
}
