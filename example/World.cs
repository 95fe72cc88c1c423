/*
 * Builds the stand-in game world: four player slots, the items list (Airhorn and Clown horn with
 * generated horn clips, Gold bar with an HDRP/Lit material), three ragdoll prefabs (index 2 the
 * spring-head one), the ship, the props containers, a floor and the game's managers.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

namespace Example
{
    internal static class World
    {
        /// <summary>
        /// These layer numbers are also used as bit positions in StartOfRound's mask; the floor and
        /// walls use Room, and the spring head's collider uses RagdollLayer.
        /// </summary>
        public const int Room = 8, Colliders = 11, RagdollLayer = 20;
        /// <summary>
        /// The number of player slots: Build makes this many players, and Game.Slot accepts 0 to
        /// Slots - 1.
        /// </summary>
        public const int Slots = 4;

        public static void Build()
        {
            var net = new GameObject("NetworkManager");
            net.AddComponent<NetworkManager>();
            net.AddComponent<GameSync>();
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            new GameObject("HUDManager").AddComponent<HUDManager>();
            new GameObject("RoundManager").AddComponent<RoundManager>().mapPropsContainer = new GameObject("MapPropsContainer");

            var floor = new GameObject("Floor") { layer = Room };
            // A 400 × 1 × 400 box centred at y = -0.5, so its top is at y = 0, where the players'
            // feet start.
            floor.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
            floor.transform.position = new Vector3(0f, -0.5f, 0f);

            var ship = new GameObject("HangarShip");
            ship.transform.position = new Vector3(0f, 0f, -12f);

            var sor = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            sor.elevatorTransform = ship.transform;
            sor.propsContainer = new GameObject("PropsContainer").transform;
            // Bits 0 (Default), 8 and 11 give 1 + 256 + 2048 = 2305.
            sor.collidersAndRoomMaskAndDefault = 1 | 1 << Room | 1 << Colliders;
            sor.allItemsList = Items();
            sor.playerRagdolls = Enumerable.Range(0, 3).Select(Ragdoll).ToList();
            // The players are built in slot order, so allPlayerScripts[slot] is that slot's
            // player, which Game's Players and Slot rely on.
            sor.allPlayerScripts = Enumerable.Range(0, Slots).Select(Player).ToArray();
        }

        static PlayerControllerB Player(int slot)
        {
            var go = new GameObject("Player" + slot);
            // Players stand 2 m apart along x, so slot 3 starts at (6, 0, 0).
            go.transform.position = new Vector3(slot * 2f, 0f, 0f);
            var p = go.AddComponent<PlayerControllerB>();
            p.playerUsername = "Player" + slot;
            p.playerClientId = p.actualClientId = (ulong)slot;
            p.thisPlayerBody = go.transform;
            var eyes = new GameObject("PlayerCamera");
            eyes.transform.SetParent(go.transform, false);
            // The camera sits 1.6 m above the player's feet, and Game.LookAtTrumpet aims from this
            // camera's position.
            eyes.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            p.gameplayCamera = eyes.AddComponent<Camera>();
            return p;
        }

        // ------------------------------------------------------------------ items

        static AllItemsList Items()
        {
            var mixer = new AudioMixerGroup { name = "SFX" };
            var list = new AllItemsList { name = "AllItemsList" };
            // Each horn gets a near clip and a far clip at half its level; the Airhorn note is 233
            // Hz for 1.3 s, and the clown horn's is 466 Hz for 0.45 s.
            list.itemsList.Add(Noisemaker("Airhorn", Horn("AirhornSFX", 233f, 1.3f, 1f), Horn("AirhornFar", 233f, 1.3f, 0.5f), mixer));
            list.itemsList.Add(Noisemaker("Clown horn", Horn("ClownhornSFX", 466f, 0.45f, 1f), Horn("ClownhornFar", 466f, 0.45f, 0.5f), mixer));
            list.itemsList.Add(GoldBar());
            return list;
        }

        static Item Noisemaker(string itemName, AudioClip near, AudioClip far, AudioMixerGroup mixer)
        {
            // syncUseFunction is set on the noisemakers only; the gold bar leaves it false.
            var item = new Item { name = itemName, itemName = itemName, syncUseFunction = true };
            GameObject go = Engine.MarkAsset(new GameObject(itemName));
            var prop = go.AddComponent<NoisemakerProp>();
            prop.itemProperties = item;
            prop.noiseSFX = new[] { near };
            prop.noiseSFXFar = new[] { far };
            // The item has two sources: the near one fades out linearly by 60 m, and the far one
            // by 200 m.
            prop.noiseAudio = Source(go, mixer, 60f);
            prop.noiseAudioFar = Source(go, mixer, 200f);
            go.AddComponent<NetworkObject>();
            // Spaces are dropped from the model name, so 'Clown horn' gives 'ClownhornModel'; both
            // horns use the same red lit colour.
            Model(go, itemName.Replace(" ", "") + "Model", Lit(itemName + "Mat", new Color(0.8f, 0.1f, 0.1f), 0.2f, 0.5f));
            item.spawnPrefab = go;
            return item;
        }

        static AudioSource Source(GameObject go, AudioMixerGroup mixer, float range)
        {
            var s = go.AddComponent<AudioSource>();
            s.outputAudioMixerGroup = mixer;
            s.maxDistance = range;
            s.rolloffMode = AudioRolloffMode.Linear;
            return s;
        }

        /// <summary>A horn note with a few harmonics and a slight waver, then a long quiet tail.</summary>
        static AudioClip Horn(string name, float pitch, float seconds, float level)
        {
            const int Rate = 22050;
            // Sample counts, traced for the Airhorn: the note is 1.3 × 22050 = 28665 samples, plus
            // an 11025-sample (0.5 s) tail, for 39690 in all.
            int note = (int)(seconds * Rate), tail = Rate / 2;
            var data = new float[note + tail];
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)Rate;
                // During the note, the gain ramps up over the first 30 ms and down over the last
                // 50 ms, giving for example 0.5 at t = 15 ms; the tail holds a flat 0.01.
                float envelope = i < note ? Math.Min(1f, t / 0.03f) * Math.Min(1f, (note - i) / (0.05f * Rate)) : 0.01f;
                // The frequency wavers by ±1% at 30 rad/s, about 4.8 times per second.
                float f = pitch * (1f + 0.01f * Mathf.Sin(t * 30f));
                float tone = 0f;
                // Harmonics 1 to 4 are added at amplitude 1/h; their sum stays within ±2.08, so
                // samples stay within about ±1.04 at level 1 and ±0.52 at level 0.5.
                for (int h = 1; h <= 4; h++) tone += Mathf.Sin(2f * Mathf.PI * f * h * t) / h;
                data[i] = 0.5f * level * envelope * tone;
            }
            var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        static Item GoldBar()
        {
            var item = new Item { name = "Gold bar", itemName = "Gold bar" };
            GameObject go = Engine.MarkAsset(new GameObject("GoldBar"));
            go.AddComponent<GrabbableObject>().itemProperties = item;
            go.AddComponent<NetworkObject>();
            Material gold = Lit("GoldBarMat", new Color(1f, 0.77f, 0.25f), 1f, 0.8f);
            // The normal map texture and the _NORMALMAP keyword are set together, as HDRP/Lit
            // needs both to use a normal map.
            gold.SetTexture("_NormalMap", new Texture { name = "GoldBarNormal" });
            gold.EnableKeyword("_NORMALMAP");
            Model(go, "GoldBarModel", gold);
            item.spawnPrefab = go;
            return item;
        }

        static Material Lit(string name, Color color, float metallic, float smoothness)
        {
            // _BaseColor, _Metallic and _Smoothness are property names of the HDRP/Lit shader.
            var m = new Material(Shader.Find("HDRP/Lit")) { name = name };
            m.SetColor("_BaseColor", color);
            m.SetFloat("_Metallic", metallic);
            m.SetFloat("_Smoothness", smoothness);
            return m;
        }

        static void Model(GameObject parent, string name, Material material)
        {
            // The model is a child at the item's origin that holds an empty, named mesh and the
            // given material.
            var go = Child(parent.transform, name, Vector3.zero);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            go.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
        }

        // ------------------------------------------------------------------ ragdolls

        static readonly string[] RagdollNames = { "PlayerRagdoll", "PlayerRagdollHeadBurst", "PlayerRagdollSpring" };

        /// <summary>A body whose root is the hips, 0.95 m above the feet. Index 2 has a spring for a
        /// neck and a head of its own that comes off.</summary>
        static GameObject Ragdoll(int index)
        {
            GameObject root = Engine.MarkAsset(new GameObject(RagdollNames[index]));
            var info = root.AddComponent<DeadBodyInfo>();
            var scan = Child(root.transform, "ScanNode", Vector3.zero).AddComponent<ScanNodeProperties>();
            scan.headerText = "Body";
            scan.subText = "Cause of death: Unknown";

            Transform rig = Child(root.transform, "metarig", Vector3.zero).transform;
            // Spine bones stack 0.15 m apart, so spine.004 sits 0.6 m above the hips and its end
            // bone 0.7 m; after the loop, neck is spine.004, so the second Rigidbody goes on
            // spine.003, 0.45 m up.
            Transform spine = Bone(rig, "spine", Vector3.zero);
            spine.gameObject.AddComponent<Rigidbody>();
            Transform neck = spine;
            for (int i = 1; i <= 4; i++) neck = Bone(neck, $"spine.00{i}", new Vector3(0f, 0.15f, 0f));
            neck.parent.gameObject.AddComponent<Rigidbody>();
            Bone(neck, "spine.004_end", new Vector3(0f, 0.1f, 0f));
            // Each thigh sits 0.1 m to the side and 0.05 m down, with the shin and foot 0.45 m
            // each below, so the feet are at -0.05 - 0.45 - 0.45 = -0.95 m, matching a root 0.95 m
            // above the feet.
            foreach (var side in new[] { ("L", -0.1f), ("R", 0.1f) })
            {
                Transform thigh = Bone(spine, "thigh." + side.Item1, new Vector3(side.Item2, -0.05f, 0f));
                Transform foot = Bone(Bone(thigh, "shin." + side.Item1, new Vector3(0f, -0.45f, 0f)), "foot." + side.Item1, new Vector3(0f, -0.45f, 0f));
                Bone(foot, "toe." + side.Item1, new Vector3(0f, 0f, 0.1f));
            }
            // GetComponentsInChildren with true takes the metarig itself and every bone under it,
            // inactive ones included, as the bones of LOD1.
            Skin(root, "LOD1", spine, rig.GetComponentsInChildren<Transform>(true));

            if (index == 2)
            {
                Transform coil = neck;
                var coilBones = new Transform[3];
                // The spring grows from spine.004 at 0.6 m: springBone is at 0.65 m,
                // springBone.001 at 0.75 m and springBone.002 at 0.85 m, and the end bone is at
                // 0.95 m, where HeadSpring sits.
                for (int i = 0; i < 3; i++) coil = coilBones[i] = Bone(coil, i == 0 ? "springBone" : $"springBone.00{i}", new Vector3(0f, i == 0 ? 0.05f : 0.1f, 0f));
                Bone(coil, "springBone.002_end", new Vector3(0f, 0.1f, 0f));
                // The coil and the cap skin the same three spring bones, but the coil is rooted at
                // the first bone and the cap at the last.
                Skin(root, "SpringCoil", coilBones[0], coilBones);
                Skin(root, "SpringCap", coilBones[2], coilBones);

                // The head is a child of the root rather than of a bone; DeadBodyInfo.Start
                // unparents it and pushes it with detachedHeadVelocity.
                GameObject head = Child(root.transform, "HeadSpring", new Vector3(0f, 0.95f, 0f));
                head.layer = RagdollLayer;
                head.AddComponent<SphereCollider>().radius = 0.15f;
                head.AddComponent<Rigidbody>();
                info.detachedHead = true;
                info.detachedHeadObject = head.transform;
            }
            return root;
        }

        static Transform Bone(Transform parent, string name, Vector3 offset) => Child(parent, name, offset).transform;

        static GameObject Child(Transform parent, string name, Vector3 offset)
        {
            var go = new GameObject(name);
            // With worldPositionStays false, each offset is relative to the parent, so a bone's
            // height adds up along its chain.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = offset;
            return go;
        }

        static void Skin(GameObject root, string name, Transform rootBone, Transform[] bones)
        {
            var smr = Child(root.transform, name, Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = new Mesh { name = name + "Mesh" };
            smr.rootBone = rootBone;
            smr.bones = bones;
            // Each skin gets its own SuitMaterial instance rather than a shared one.
            smr.sharedMaterials = new[] { new Material(Shader.Find("HDRP/Lit")) { name = "SuitMaterial" } };
        }
    }
}
