using System;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using RobotStudio.API.Internal;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace RobotStudio.Services.Physics
{
    /// <summary>
    /// A built-in item rejects renaming and material replacement with InvalidOperationException.
    /// IsCableMaterial stays writable.
    /// </summary>
    public class PhysicsMaterialLibraryItem
    {
        public PhysicsMaterialLibraryItem(string name, PhysicsMaterial material, bool cableMaterial, bool builtIn=false)
        {
            _name = name;
            _material = material;
            _builtIn = builtIn;
            IsCableMaterial = cableMaterial;
        }

        public string Name
        {
            get => _name;
            set
            {
                if (_builtIn)
                    throw new InvalidOperationException();
                _name = value;
            }
        }

        public PhysicsMaterial Material
        {
            get => _material;
            set
            {
                if (_builtIn)
                    throw new InvalidOperationException();
                _material = value;
            }
        }

        public bool IsCableMaterial { get; set; }

        public bool BuiltIn => _builtIn;

        public override string ToString()
        {
            return Name;
        }

        private string _name;
        private PhysicsMaterial _material;
        private bool _builtIn;
    }

    public static class PhysicsMaterialLibrary
    {
        /// <summary>
        /// Built-in materials load first, so they come before user materials in the collection and
        /// win in FindMatchingMaterial.
        /// </summary>
        static PhysicsMaterialLibrary()
        {
            _materials = new ObservableCollection<PhysicsMaterialLibraryItem>();
            _builtinPath = Path.Combine(ApiConfiguration.DataDirectory, "AgX", "BuiltinPhysicsMaterials.xml");
            _userPath = Path.Combine(ApiConfiguration.LocalAppDataDirectory, "PhysicsMaterials.xml");
            LoadMaterials(_builtinPath, true);
            LoadMaterials(_userPath, false);
        }

        /// <summary>
        /// A missing file is skipped silently. Any exception, such as an invalid cableMaterial
        /// value, is logged and stops reading that file; items already added are kept.
        /// </summary>
        public static void LoadMaterials(string path, bool markReadOnly)
        {
            if (path == null || !File.Exists(path))
                return;
            try
            {
                XDocument d = XDocument.Load(path);
                foreach (var elem in d.Root.Elements("PhysicsMaterial"))
                {
                    PhysicsMaterial pm = new PhysicsMaterial();
                    TryParse(elem, "Damping", ref pm.Damping);
                    TryParse(elem, "Density", ref pm.Density);
                    TryParse(elem, "PoissonsRatio", ref pm.PoissonsRatio);
                    TryParse(elem, "Restitution", ref pm.Restitution);
                    TryParse(elem, "SurfaceAdhesion", ref pm.SurfaceAdhesion);
                    TryParse(elem, "SurfaceAdhesionOverlap", ref pm.SurfaceAdhesionOverlap);
                    TryParse(elem, "SurfaceRoughness", ref pm.SurfaceRoughness);
                    TryParse(elem, "SurfaceViscosity", ref pm.SurfaceViscosity);
                    TryParse(elem, "YoungsModulus", ref pm.YoungsModulus);
                    TryParse(elem, "CableDamping", ref pm.CableDamping);
                    TryParse(elem, "CableYoungsModulus", ref pm.CableYoungsModulus);

                    // A missing name attribute gives a null Name. cableMaterial accepts XML
                    // booleans and defaults to false when absent.
                    _materials.Add(new PhysicsMaterialLibraryItem(
                        (string)elem.Attribute("name"),
                        pm,
                        XmlConvert.ToBoolean(elem.Attribute("cableMaterial")?.Value ?? "false"),
                        markReadOnly));
                }
            }
            catch (Exception ex)
            {
                ABB.Robotics.RobotStudio.Diagnostics.ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Only non-built-in materials are written.
        /// </summary>
        public static void SaveUserMaterials(string path = null)
        {
            SaveMaterials(false, path ?? _userPath);
        }

        private static void SaveMaterials(bool builtIn, string path)
        {
            var d = new XDocument(
                new XElement("PhysicsMaterials",
                    from m in _materials
                    where m.BuiltIn == builtIn
                    select new XElement("PhysicsMaterial",
                        new XAttribute("name", m.Name),
                        new XAttribute("cableMaterial", m.IsCableMaterial),
                        new XElement("Damping", m.Material.Damping),
                        new XElement("Density", m.Material.Density),
                        new XElement("PoissonsRatio", m.Material.PoissonsRatio),
                        new XElement("Restitution", m.Material.Restitution),
                        new XElement("SurfaceAdhesion", m.Material.SurfaceAdhesion),
                        new XElement("SurfaceAdhesionOverlap", m.Material.SurfaceAdhesionOverlap),
                        new XElement("SurfaceRoughness", m.Material.SurfaceRoughness),
                        new XElement("SurfaceViscosity", m.Material.SurfaceViscosity),
                        new XElement("YoungsModulus", m.Material.YoungsModulus),
                        new XElement("CableDamping", m.Material.CableDamping),
                        new XElement("CableYoungsModulus", m.Material.CableYoungsModulus))));
            d.Save(path);
        }

        /// <summary>
        /// A missing element keeps the field's current value. Text that fails to parse overwrites
        /// it with 0, because TryParse sets its out argument on failure.
        /// </summary>
        private static void TryParse(XElement e, string name, ref double prop)
        {
            var i = e.Element(name);
            if (i != null)
                double.TryParse(i.Value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out prop);
        }

        /// <summary>
        /// Returns the first item whose material equals every entry in pms, or null if there is
        /// none. An empty array matches the first item in the library.
        /// </summary>
        public static PhysicsMaterialLibraryItem FindMatchingMaterial(PhysicsMaterial[] pms)
        {
            foreach (var matInfo in _materials)
            {
                if (pms.All(pm => matInfo.Material.Equals(pm)))
                {
                    return matInfo;
                }
            }
            return null;
        }


        public static ObservableCollection<PhysicsMaterialLibraryItem> Materials => _materials;

        static ObservableCollection<PhysicsMaterialLibraryItem> _materials;
        static string _builtinPath;
        static string _userPath;
    }
}
