using System.Collections.Generic;
using System.IO;
using UnityEngine;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    /// <summary>
    /// One member of each kind the reflection helpers must tell apart: plain, nested struct, list,
    /// array, dictionaries, curve, a private serialized field, readonly, const, and properties of
    /// several shapes.
    /// </summary>
    public class Gear : MonoBehaviour
    {
        public int level = 1;
        public Vector3 offset;
        public List<Vector2> points = new List<Vector2> { new Vector2(1, 1), new Vector2(2, 2) };
        public int[] slots = new int[2];
        public Dictionary<string, int> scores = new Dictionary<string, int>();
        public Dictionary<int, List<int>> rows = new Dictionary<int, List<int>> { [2] = new List<int> { 0 } };
        public AnimationCurve curve = new AnimationCurve(new Keyframe(0f, 0f, 0f, 0f));
        [SerializeField] float m_Speed = 2f;
        public readonly int fixedValue = 4;
        public const int Max = 5;
        public string Label { get; set; } = "gear";
        public int Doubled => level * 2;
        internal int Hidden { get; set; }
        public int this[int i] { get => i; set { } }
        public float Speed => m_Speed;
    }

    public class ReflectionHelperTests
    {
        static Gear NewGear()
        {
            TestHost.Start();
            return new GameObject("Gear").AddComponent<Gear>();
        }

        [Fact]
        public void ValuesAreReadAndWrittenByPath()
        {
            var gear = NewGear();
            // Values are converted to the member's type: a double reaches a float component, and
            // the string "7" becomes 7f.
            Assert.True(ReflectionPathUtility.SetValueByPath(gear, "offset.y", 2.5));
            Assert.True(ReflectionPathUtility.SetValueByPath(gear, "points[1].x", "7"));
            Assert.True(ReflectionPathUtility.SetValueByPath(gear, "level", "12"));
            // A dictionary key goes in brackets without quotes; "bob" is added because it was
            // absent.
            Assert.True(ReflectionPathUtility.SetValueByPath(gear, "scores[bob]", 3));
            // Indexers chain from a dictionary value into its list.
            Assert.True(ReflectionPathUtility.SetValueByPath(gear, "rows[2][0]", 5));
            // The lowercase path "speed" reaches the private field m_Speed, even though the Speed
            // property has no setter.
            Assert.True(ReflectionPathUtility.SetValueByPath(gear, "speed", 4f));

            Assert.Equal(new Vector3(0f, 2.5f, 0f), gear.offset);
            Assert.Equal(new Vector2(7f, 2f), gear.points[1]);
            // Read back as the float 2.5f, although it was set as a double.
            Assert.Equal(2.5f, ReflectionPathUtility.GetValueByPath(gear, "offset.y"));
            Assert.Equal(12, ReflectionPathUtility.GetValueByPath(gear, "level"));
            Assert.Equal(3, ReflectionPathUtility.GetValueByPath(gear, "scores[bob]"));
            Assert.Equal(5, ReflectionPathUtility.GetValueByPath(gear, "rows[2][0]"));
            Assert.Equal(4f, gear.Speed);
            Assert.Equal(4f, ReflectionPathUtility.GetValueByPath(gear, "speed"));
        }

        [Fact]
        public void ListsAndCurveKeysGrowToTheIndexWhileArraysDoNot()
        {
            var gear = NewGear();
            // Index 3 on a two-item list pads index 2 with Vector2.zero.
            Assert.True(ReflectionPathUtility.SetValueByPath(gear, "points[3]", new Vector2(4, 4)));
            Assert.Equal(new[] { new Vector2(1, 1), new Vector2(2, 2), Vector2.zero, new Vector2(4, 4) }, gear.points);

            // Curve keys grow in the same way: one key becomes three.
            Assert.True(ReflectionPathUtility.SetValueByPath(gear, "curve.keys[2].value", 5f));
            Assert.Equal(3, gear.curve.length);
            Assert.Equal(5f, gear.curve.keys[2].value);

            // Arrays keep their length: writing past the end returns false, and reading there
            // returns null.
            Assert.False(ReflectionPathUtility.SetValueByPath(gear, "slots[2]", 1));
            Assert.Null(ReflectionPathUtility.GetValueByPath(gear, "slots[2]"));
            // A missing member returns null instead of throwing.
            Assert.Null(ReflectionPathUtility.GetValueByPath(gear, "missing.x"));
        }

        [Fact]
        public void ExtractedValuesApplyBack()
        {
            var gear = NewGear();
            gear.level = 9; gear.offset = new Vector3(1, 2, 3);
            // Only the listed paths are captured, and as values, so they survive the zeroing that
            // follows.
            var data = ReflectionExtractor.Extract(gear, new List<string> { "level", "offset.z", "points[0]" });
            gear.level = 0; gear.offset = Vector3.zero; gear.points[0] = Vector2.zero;

            ReflectionExtractor.Apply(gear, data);
            Assert.Equal(9, gear.level);
            // Only offset.z was extracted, so x and y keep the zero set in between.
            Assert.Equal(new Vector3(0, 0, 3), gear.offset);
            Assert.Equal(new Vector2(1, 1), gear.points[0]);
        }

        [Fact]
        public void OnlyPublicWritableNonIndexedMembersAreSaveable()
        {
            var gear = NewGear();
            // The type lookup leaves out readonly, const and private fields, and computed,
            // internal, indexer ("Item") and getter-only properties.
            var byType = TypeReflectionSaveUtility.GetSaveableMembers(typeof(Gear));
            Assert.Contains("level", byType.Fields);
            Assert.Contains("Label", byType.Properties);
            foreach (var skipped in new[] { "fixedValue", "Max", "m_Speed" }) Assert.DoesNotContain(skipped, byType.Fields);
            foreach (var skipped in new[] { "Doubled", "Hidden", "Item", "Speed" }) Assert.DoesNotContain(skipped, byType.Properties);

            // Deep paths come only from an instance; the lookup by type returns none.
            var deep = TypeReflectionSaveUtility.GetSaveableMembers(gear).DeepPaths;
            Assert.Contains("offset.y", deep);
            Assert.Contains("points", deep);
            // "speed" can be written by path but is not offered as a saveable path.
            Assert.DoesNotContain("speed", deep);
            Assert.Empty(TypeReflectionSaveUtility.GetSaveableMembers(typeof(Gear)).DeepPaths);
            // Vector3 has no w component, so the path is not saveable.
            Assert.False(TypeReflectionSaveUtility.IsMemberSaveable(typeof(Gear), "offset.w"));
        }

        [Theory]
        [InlineData("shots/a.png", "shots/a.png")]
        [InlineData("../sibling/a.png", null)]
        public void PersistentPathsTurnRelativeAndBack(string relative, string expected)
        {
            var dir = TestHost.Start();
            var full = Path.GetFullPath(Path.Combine(dir, relative));
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, "x");

            var rel = RuntimeFileRegistry.ToRelativePersistentPath(full);
            // Inside the persistent folder the path becomes relative; outside it, the full path
            // comes back with forward slashes.
            Assert.Equal(expected ?? full.Replace("\\", "/"), rel);
            Assert.True(RuntimeFileRegistry.Exists(rel));
            // The full path is a plain Path.Combine even for "../", without normalizing.
            Assert.Equal(Path.Combine(dir, relative), RuntimeFileRegistry.ToFullPersistentPath(relative));
        }

        [Fact]
        public void MaterialRefResolvesByLibraryGuidAndAppliesToASlot()
        {
            TestHost.Start();
            var mat = new Material { name = "Steel" };
            var lib = ScriptableObject.CreateInstance<GlobalReferenceLibrary>();
            lib.entries.Add(new GlobalReferenceLibrary.Entry { guid = "mat-steel", asset = mat });
            Engine.RegisterResource("GlobalReferenceLibrary", lib);
            var renderer = new GameObject("Box").AddComponent<MeshRenderer>();
            // Two empty slots, so slot 1 can be set on its own.
            renderer.sharedMaterials = new Material[2];

            var json = JsonUtility.ToJson(new SerializableMaterialRef(mat));
            Assert.Contains("mat-steel", json);
            JsonUtility.FromJson<SerializableMaterialRef>(json).ApplyTo(renderer, 1);
            // Only slot 1 is written; slot 0 stays null.
            Assert.Equal(new[] { null, mat }, renderer.sharedMaterials);
        }

        [Fact]
        public void MaterialRefOutsideTheLibraryFallsBackToItsResourcesName()
        {
            TestHost.Start();
            var rust = new Material { name = "Rust" };
            // Not in the library, only registered as a resource under its own name, which is how
            // Resolve finds it.
            Engine.RegisterResource("Rust", rust);
            var json = JsonUtility.ToJson(new SerializableMaterialRef(rust));
            Assert.Same(rust, JsonUtility.FromJson<SerializableMaterialRef>(json).Resolve());

            var renderer = new GameObject("Box").AddComponent<MeshRenderer>();
            // A renderer with no slots gets none added.
            JsonUtility.FromJson<SerializableMaterialRef>(json).ApplyTo(renderer, 0);
            Assert.Empty(renderer.sharedMaterials);
        }

        [Fact]
        public void CurveAndGradientSurviveAJsonRoundTrip()
        {
            var curve = new AnimationCurve(new Keyframe(0f, 1f, 0.5f, -0.5f), new Keyframe(2f, 3f, 1f, 2f))
            { preWrapMode = (WrapMode)2, postWrapMode = (WrapMode)8 };
            var back = JsonUtility.FromJson<SerializableCurve>(JsonUtility.ToJson(new SerializableCurve(curve))).ToAnimationCurve();
            Assert.Equal(curve.keys, back.keys);
            Assert.Equal((WrapMode)2, back.preWrapMode);
            Assert.Equal((WrapMode)8, back.postWrapMode);

            var gradient = new Gradient { mode = (GradientMode)1 };
            gradient.SetKeys(new[] { new GradientColorKey(new Color(1f, 0f, 0f, 1f), 0f), new GradientColorKey(new Color(0f, 0f, 1f, 1f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.25f, 0.5f), new GradientAlphaKey(0f, 1f) });
            var g = JsonUtility.FromJson<SerializableGradient>(JsonUtility.ToJson(new SerializableGradient(gradient))).ToGradient();
            Assert.Equal(gradient.colorKeys, g.colorKeys);
            Assert.Equal(gradient.alphaKeys, g.alphaKeys);
            Assert.Equal((GradientMode)1, g.mode);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TimerMeasuresOnlyWhenDebugTimersAreOn(bool on)
        {
            TestHost.Start();
            AutoSaveConfig.Instance.enableDebugTimers = on;
            double ms = -1;
            var log = KeyMTests.Log(() => { TimerUtility.StartTimer(); ms = TimerUtility.StopAndGetTimeMs("step"); });
            Assert.Equal(on, log.Contains($"'step' completed in: <color=yellow>{ms:F4} ms"));
            // With timers off, nothing is logged and the time reads as zero.
            if (!on) Assert.Equal(0.0, ms);
        }
    }
}
