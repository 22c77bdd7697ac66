// Stand-in for the game's Config loading, written for this mod's Config folder: localization, items, blocks,
// entity classes and vehicles, from the game's own data folder (GameData/) and each mod's Config/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

public static class GameData
{
    private static readonly Dictionary<string, DynamicProperties> vehicles = new Dictionary<string, DynamicProperties>();

    public static DynamicProperties VehicleProperties(string _name)
    {
        return vehicles.TryGetValue(_name, out DynamicProperties properties) ? properties : new DynamicProperties();
    }

    // Loads one Config folder; _modFolder is what "#@modfolder:" means in it.
    public static void LoadConfig(string _configFolder, string _modFolder)
    {
        string localization = Path.Combine(_configFolder, "Localization.txt");
        if (File.Exists(localization)) Localization.LoadFile(localization);
        XElement items = Load(_configFolder, "items.xml");
        if (items != null) ItemClass.LoadXml(items);
        XElement blocks = Load(_configFolder, "blocks.xml");
        if (blocks != null) Block.LoadXml(blocks, _modFolder);
        XElement classes = Load(_configFolder, "entityclasses.xml");
        foreach (XElement element in classes == null ? new XElement[0] : classes.Elements("entity_class"))
        {
            var entityClass = new EntityClass { entityClassName = (string)element.Attribute("name"), modFolder = _modFolder };
            entityClass.Properties.Load(element);
            entityClass.classType = FindType(entityClass.Properties.GetString("Class"));
            EntityClass.list[EntityClass.FromString(entityClass.entityClassName)] = entityClass;
        }
        XElement vehicleList = Load(_configFolder, "vehicles.xml");
        foreach (XElement element in vehicleList == null ? new XElement[0] : vehicleList.Elements("vehicle"))
        {
            var properties = new DynamicProperties();
            properties.Load(element);
            vehicles[(string)element.Attribute("name")] = properties;
        }
    }

    private static XElement Load(string _folder, string _file)
    {
        string path = Path.Combine(_folder, _file);
        return File.Exists(path) ? XDocument.Load(path).Root : null;
    }

    // A type by its name ("Namespace.Type, Assembly" or a plain name) in the stand-in or a mod of its load context.
    public static Type FindType(string _name)
    {
        Type type = Type.GetType(_name);
        if (type != null) return type;
        string plain = _name.Split(',')[0].Trim();
        foreach (System.Reflection.Assembly assembly in System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(GameData).Assembly).Assemblies)
        {
            type = assembly.GetType(plain);
            if (type != null) return type;
        }
        throw new TypeLoadException("no class " + _name);
    }
}
