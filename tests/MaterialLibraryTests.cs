/*
 * Checks the static physics material library. Built-in materials cannot be changed. User materials
 * are saved to XML and loaded back, and built-ins are left out of the file. A matching item is
 * found only when every material in a set is the same. A missing file leaves the library
 * unchanged, and a broken file is reported on the console instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using RobotStudio.API.Internal;
using RobotStudio.Services.Physics;
using Xunit;
using static Host;

public class MaterialLibraryTests
{
    [Fact]
    public void MaterialLibrary_BuiltInMaterialsAreReadOnlyAndUserMaterialsRoundTrip()
    {
        var materials = PhysicsMaterialLibrary.Materials;
        var steel = materials.Single(m => m.Name == "Steel");
        Assert.True(steel.BuiltIn);
        Assert.Contains(materials, m => m.BuiltIn && m.IsCableMaterial);
        Assert.Throws<InvalidOperationException>(() => steel.Name = "Iron");
        // Both the name and the material of a built-in item throw when set.
        Assert.Throws<InvalidOperationException>(() => steel.Material = new PhysicsMaterial());

        var mine = new PhysicsMaterialLibraryItem("Mine", new PhysicsMaterial { Density = 1234.5, CableYoungsModulus = 5e6, SurfaceRoughness = 0.3 }, true);
        // The user material is saved, then taken out of the shared list before loading, so the
        // item that comes back must come from the file.
        materials.Add(mine);
        var path = Path.Combine(Temp, "user.xml");
        PhysicsMaterialLibrary.SaveUserMaterials(path);
        materials.Remove(mine);
        PhysicsMaterialLibrary.LoadMaterials(path, false);
        var loaded = materials.Single(m => m.Name == "Mine");
        Assert.Equal(mine.Material, loaded.Material);
        // Setting CableYoungsModulus is enough for the loaded material to count as a cable
        // material.
        Assert.True(loaded.IsCableMaterial);
        Assert.False(loaded.BuiltIn);
        Assert.DoesNotContain("Steel", File.ReadAllText(path));

        // The library returns its item only when all the given materials are equal to that item's
        // material; a mixed set returns null.
        Assert.Same(steel, PhysicsMaterialLibrary.FindMatchingMaterial(new[] { steel.Material, steel.Material }));
        Assert.Null(PhysicsMaterialLibrary.FindMatchingMaterial(new[] { steel.Material, loaded.Material }));
        // The loaded item is removed because the library list is shared with the other tests.
        materials.Remove(loaded);
    }

    [Fact]
    public void MaterialLibrary_MissingFileSkippedAndBrokenFileLogged()
    {
        var count = PhysicsMaterialLibrary.Materials.Count;
        PhysicsMaterialLibrary.LoadMaterials(Path.Combine(Temp, "missing.xml"), false);
        var broken = Path.Combine(Temp, "broken.xml");
        File.WriteAllText(broken, "<PhysicsMaterials><PhysicsMaterial name=\"Half\">");
        var log = new StringWriter();
        var console = Console.Out;
        // Console output is captured for the load, and the original writer is put back before the
        // asserts.
        Console.SetOut(log);
        PhysicsMaterialLibrary.LoadMaterials(broken, false);
        Console.SetOut(console);

        Assert.Equal(count, PhysicsMaterialLibrary.Materials.Count);
        Assert.Contains("Exception", log.ToString());
    }
}
