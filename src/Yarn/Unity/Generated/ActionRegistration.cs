using System;
using System.Collections;
using System.CodeDom.Compiler;
using Yarn.Unity;
using UnityEngine;

namespace Yarn.Unity.Generated
{
    using Yarn;
    using Value = Yarn.Value;

    [GeneratedCodeAttribute("YarnActionAnalyzer", "1.0.0.0")]
    public class ActionRegistration
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void AddRegisterFunction() {
            Actions.AddRegistrationMethod(RegisterActions);
        }

        [GeneratedCodeAttribute("YarnActionAnalyzer", "1.0.0.0")]
        public static void RegisterActions(IActionRegistration target, RegistrationType registrationType)
        {
            target.AddCommandHandler<string>("scene",
                new Action<string>(global::BackgroundManager.SetScene));
            target.AddCommandHandler<string>("wait_for_checkpoint",
                new Func<string, IEnumerator>(global::CheckpointManager.Wait_For_Checkpoint));
            target.AddCommandHandler<string>("unlock_transition",
                new Action<string>(global::CheckpointManager.UnlockTransition));
            target.AddCommandHandler<string>("lock_transition",
                new Action<string>(global::CheckpointManager.LockTransition));
            target.AddCommandHandler<string>("play_music",
                new Action<string>(global::CustomCommands.PlayMusic));
            target.AddCommandHandler<string>("play_sound",
                new Action<string>(global::CustomCommands.PlaySound));
            target.AddCommandHandler<string>("show",
                new Action<string>(global::CustomCommands.Show));
            target.AddCommandHandler<string>("hide",
                new Action<string>(global::CustomCommands.Hide));
            target.AddCommandHandler<float>("fade_out",
                new Func<float, IEnumerator>(global::CustomCommands.FadeOut));
            target.AddCommandHandler<float>("fade_in",
                new Func<float, IEnumerator>(global::CustomCommands.FadeIn));
            target.AddCommandHandler("play_video_timed",
                typeof(global::DemoEndingCommands).GetMethod("PlayVideoTimed", new Type[] { typeof(string), typeof(float) }));
            target.AddCommandHandler("wait_click",
                typeof(global::DemoEndingCommands).GetMethod("WaitClick", new Type[] {  }));
            target.AddCommandHandler("return_to_main_menu",
                typeof(global::DemoEndingCommands).GetMethod("ReturnToMainMenu", new Type[] {  }));
            target.AddCommandHandler<string>("catch_eye",
                new Func<string, IEnumerator>(global::InteractiveEye.CatchEyeStatic));
            target.AddCommandHandler<string>("go_to_location",
                new Action<string>(global::LocationManager.YarnGoTo));
            target.AddCommandHandler<string>("show_char",
                new Action<string>(global::SceneCharacterManager.ShowChar));
            target.AddCommandHandler("hide_char",
                new Action(global::SceneCharacterManager.HideChar));
            target.AddCommandHandler<bool>("talk_char",
                new Action<bool>(global::SceneCharacterManager.TalkChar));
            target.AddCommandHandler("wait_for_input",
                new Func<Coroutine>(global::UtilityCommands.WaitForInput));
            target.AddCommandHandler<string>("hide_object",
                new Action<string>(global::UtilityCommands.HideObject));
            target.AddCommandHandler<string>("sfx",
                new Action<string>(global::UtilityCommands.PlaySFX));
            target.AddCommandHandler<float, float>("shake_screen",
                new Action<float, float>(global::UtilityCommands.ShakeScreen));
            target.AddCommandHandler<float>("teleport_hero",
                new Action<float>(global::UtilityCommands.TeleportHero));
            target.AddCommandHandler<string, float>("play_bgm",
                new Action<string, float>(global::UtilityCommands.PlayBGM));
            target.AddCommandHandler("stop_bgm",
                new Action(global::UtilityCommands.StopBGM));
            target.AddCommandHandler<string>("play_video",
                new Action<string>(global::VideoManager.PlayVideo));
            target.AddCommandHandler<string>("play_video_loop",
                new Action<string>(global::VideoManager.PlayVideoLoop));
            target.AddCommandHandler("stop_video",
                new Action(global::VideoManager.StopVideo));
            target.AddCommandHandler<string>("voice",
                new Action<string>(global::VoiceManager.PlayVoice));
            target.AddCommandHandler("start_adventure",
                new Action(global::WorldManager.YarnStartAdventure));
            target.AddCommandHandler("start_dialogue",
                new Action(global::WorldManager.YarnStartDialogue));
            target.AddCommandHandler<string>("switch_hero",
                new Action<string>(global::WorldManager.YarnSwitchHero));
            target.AddCommandHandler<string, bool>("set_companion",
                new Action<string, bool>(global::WorldManager.YarnSetCompanion));
            target.AddCommandHandler<bool>("flip_hero",
                new Action<bool>(global::WorldManager.YarnFlipHero));
            target.AddCommandHandler<bool>("flip_companion",
                new Action<bool>(global::WorldManager.YarnFlipCompanion));
            target.AddCommandHandler("lock_movement",
                new Action(global::WorldManager.YarnLockMovement));
            target.AddCommandHandler("unlock_movement",
                new Action(global::WorldManager.YarnUnlockMovement));
        }
    }
}
