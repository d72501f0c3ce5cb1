using UnityEngine;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    /// <summary>
    /// Holds one asset reference and one reference to a scene component, so the token test covers
    /// both kinds of reference.
    /// </summary>
    public class Refs : MonoBehaviour
    {
        public Material mat;
        public Stats stats;
    }

    public class IdentityTests
    {
        [Fact]
        public void ClaimMovesAnIdAndACopiedObjectGetsItsOwn()
        {
            TestHost.Start(("Level", () => { }));
            var first = new GameObject("First").AddComponent<UniqueId>();
            var second = new GameObject("Second").AddComponent<UniqueId>();
            first.ForceId("door-1");

            // Claim hands "door-1" to second, so first has to take a fresh non-empty id rather
            // than keep a duplicate.
            UniqueId.Claim("door-1", second);
            Assert.Equal("door-1", second.Id);
            Assert.False(string.IsNullOrEmpty(first.Id));
            Assert.NotEqual("door-1", first.Id);
            Assert.True(UniqueId.TryFind("door-1", out var found));
            Assert.Same(second.gameObject, found);

            // The copy carries second's UniqueId component, yet it must not share "door-1" with
            // second.
            var copy = Object.Instantiate(second.gameObject).GetComponent<UniqueId>();
            Assert.NotEqual("door-1", copy.Id);
            Assert.False(UniqueId.TryFind("nobody", out _));
        }

        [Theory]
        [InlineData("sword", "Sword")]
        [InlineData("gem", null)]
        [InlineData("swo", null)]
        [InlineData("shield", "Shield")]
        public void LibraryFindsEntriesByExactKeyOrByTheirOnlyComposite(string key, string expected)
        {
            TestHost.Start(("Level", () => { }));
            Object Named(string n) { var m = new Material(); m.name = n; return m; }
            var shield = Named("Shield");
            // Both "gem|1" and "gem|2" fit "gem", so it resolves to nothing. "swo" is not a whole
            // key before the "|", so it finds nothing either. The two "shield" entries share a
            // guid, and the first, "Shield", wins.
            InstanceTests.Library(("sword|7", "blade", Named("Sword")), ("gem|1", null, Named("Ruby")), ("gem|2", null, Named("Opal")),
                ("shield", null, shield), ("shield", null, Named("Buckler")));
            Assert.Equal(expected, GlobalReferenceLibrary.GetObject(key)?.name);
            // Label lookup ignores case. An entry with no label is found by its asset name, as
            // "ruby" finds Ruby.
            Assert.Equal("Sword", GlobalReferenceLibrary.FindByLabel("BLADE").name);
            Assert.Equal("Ruby", GlobalReferenceLibrary.FindByLabel("ruby").name);
            Assert.True(GlobalReferenceLibrary.TryGetGuid(shield, out var guid) && guid == "shield");
        }

        [Theory]
        [InlineData("mat", "__GUID__:")]
        [InlineData("stats", "__PATH__:")]
        public void ReferencesAreSavedAsTokensAndResolveOnLoad(string field, string token)
        {
            TestHost.Start(("Level", () => { }));
            var mat = new Material();
            InstanceTests.Library(("mat-guid", "Stone", mat));
            var holder = new GameObject("Holder");
            var target = new GameObject("Target");
            target.transform.SetParent(holder.transform, false);
            var refs = holder.AddComponent<Refs>();
            refs.mat = mat;
            refs.stats = target.AddComponent<Stats>();

            var json = ReflectionJsonUtility.ToJsonReflectionExact(refs, new[] { field });
            // The library asset is written as a guid token; the component on the child object is
            // written as a path token.
            Assert.Contains(token, json);
            var copy = new GameObject("Copy").AddComponent<Refs>();
            ReflectionJsonUtility.FromJsonReflection(copy, json);
            Object Read(Refs r) => field == "mat" ? r.mat : r.stats;
            // Same, not Equal: loading must resolve the reference to the original instance.
            Assert.Same(Read(refs), Read(copy));
        }
    }
}
