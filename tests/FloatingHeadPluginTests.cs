/*
 * Checks the plugin's Start and Update directly against the engine classes, without patching: each
 * test builds a fresh rig and player, and each case runs Update once with its keys held.
 */
using System;
using CALNOREN.FloatingHead.Plugin;
using UnityEngine;
using Xunit;

// The plugin and the engine stand-in keep static state (the rig, the held keys).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CALNOREN.Tests
{
    public class FloatingHeadPluginTests
    {
        private static GameObject StartOnNewScene(out GameObject rig)
        {
            // Find returns the newest object of a name, so this rig, made last, wins over rigs
            // left by earlier tests.
            rig = new GameObject("[CameraRig]");
            var player = new GameObject("Player");
            player.AddComponent<CharacterController>();
            // The plugin gets a bare MonoBehaviour on the player, and Update later fetches it back
            // by type, since Transform and CharacterController are not MonoBehaviours.
            FloatingHeadPlugin.Start(player.AddComponent<MonoBehaviour>());
            return player;
        }

        [Fact]
        public void StartTakesTheCharacterControllerOff()
        {
            var player = StartOnNewScene(out _);

            Assert.Null(player.GetComponent<CharacterController>());
        }

        [Theory]
        [InlineData("D", "(0.01, 0.00, 0.00)", "(0.00, 0.00, 1.00)")]
        [InlineData("D+A", "(-0.01, 0.00, 0.00)", "(0.00, 0.00, 1.00)")]
        [InlineData("W+S", "(0.00, 0.00, -0.01)", "(0.00, 0.00, 1.00)")]
        [InlineData("X+Z", "(0.00, -0.01, 0.00)", "(0.00, 0.00, 1.00)")]
        [InlineData("X+RightShift", "(0.00, 0.02, 0.00)", "(0.00, 0.00, 1.00)")]
        [InlineData("W+LeftShift", "(0.00, 0.00, 0.02)", "(0.00, 0.00, 1.00)")]
        [InlineData("E", "(0.00, 0.00, 0.00)", "(0.02, 0.00, 1.00)")]
        [InlineData("E+Q", "(0.00, 0.00, 0.00)", "(-0.02, 0.00, 1.00)")]
        public void UpdateMovesAndTurnsTheRigByTheHeldKeys(string keys, string position, string forward)
        {
            var player = StartOnNewScene(out var rig);
            // Held is static, so keys from an earlier case are cleared first.
            Input.Held.Clear();
            foreach (var key in keys.Split('+'))
                Input.Held.Add(Enum.Parse<KeyCode>(key));

            FloatingHeadPlugin.Update(player.GetComponent<MonoBehaviour>());

            // The results are compared as strings, which ToString rounds to two decimals in the
            // invariant culture.
            Assert.Equal(position, rig.transform.position.ToString());
            Assert.Equal(forward, rig.transform.forward.ToString());
        }
    }
}
