/*
 * MelonLoader entry point for a BONELAB mod: the assembly attributes register the metadata
 * constants below and tie the mod to that game. Startup sets up the menu first and registers
 * networking in the later stage, and each frame passes an update to the menu.
 */
using MelonLoader;
using System;
using UnityEngine;
using BoneLib;

[assembly: MelonInfo(typeof(bonelab_template.Main), bonelab_template.Main.Name, bonelab_template.Main.Version, bonelab_template.Main.Author, bonelab_template.Main.DownloadLink)]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace bonelab_template
{
    internal class Main : MelonMod
    {
        /// <summary>
        /// These values feed the MelonInfo attribute above, so they must remain compile-time
        /// constants.
        /// </summary>
        internal const string Name = "HoodRP";
        internal const string Description = "Roleplay jobs, licenses, warrants, and properties for BONELAB Fusion.";
        internal const string Author = "LORRITIX";
        internal const string Company = "LORRITIX's Company";
        internal const string Version = "0.0.1";
        internal const string DownloadLink = "Link";
        public override void OnEarlyInitializeMelon()
        {
            base.OnEarlyInitializeMelon();
        }

        public override void OnInitializeMelon()
        {
            base.OnInitializeMelon();
            HoodRPMenu.Initialize();
        }

        public override void OnLateInitializeMelon()
        {
            base.OnLateInitializeMelon();
            // Runs in the late-initialize stage, after OnInitializeMelon has set up the menu.
            HoodRPNetwork.Register();
        }

        public override void OnUpdate()
        {
            // Called every frame, before the base update.
            HoodRPMenu.Update();
            base.OnUpdate();
        }

        public override void OnFixedUpdate()
        {
            base.OnFixedUpdate();
        }

        public override void OnLateUpdate()
        {
            base.OnLateUpdate();
        }
    }
}
