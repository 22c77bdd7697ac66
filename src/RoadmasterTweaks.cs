/*
 * Two static helpers decide whether a trailer's bag may take an item: one checks each stack
 * against a per-class list of allowed items, and the other refuses every stack. Each reads the
 * vehicle's properties once per entity class and caches the answer, including a negative one. A
 * trailer must go through Register before Refuses or RefusesInto can find it, because those calls
 * scan only registered trailers, match the bag by reference and drop dead or null entries as they
 * go. Each refusal calls Deny, which shows a localized tooltip to the primary player at most once
 * every 1.5 seconds. An exception in Register sets the disabled flag, after which every query
 * answers as if no rule existed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using InControl;

namespace SelriTo.SmartFifth {
  // Which bag items a mod vehicle may warehouse, and the message when it refuses.
  internal static class SmartFifthTankOnly {
    /// <summary>
    /// The value is a comma list: "tag:x" entries become tags, entries ending in "*" become name
    /// prefixes, and the rest are exact item names.
    /// </summary>
    internal const string Prop = "selrefenTankOnly";
    internal const string PropDenied = "selrefenTankDeniedKey";

    internal sealed class Rule {
      internal readonly HashSet<string> Names = new HashSet<string>(StringComparer.Ordinal);
      internal readonly List<string> Prefixes = new List<string>();
      internal FastTags<TagGroup.Global> Tags;
      internal bool HasTags;
      internal string DeniedKey;
    }
    /// <summary>
    /// Classes without the property are cached as null, so their properties are not parsed again.
    /// </summary>
    static readonly Dictionary<int, Rule> byClass = new Dictionary<int, Rule>();
    static readonly Dictionary<int, EntitySmartFifthTrailer> trailers = new Dictionary<int, EntitySmartFifthTrailer>();
    /// <summary>
    /// Scratch list of dead trailer ids, removed after the loop because the dictionary can't change
    /// while it is being enumerated.
    /// </summary>
    static readonly List<int> gone = new List<int>();
    static float nextTip;
    static bool disabled;

    internal static Rule Of(EntityVehicle vehicle) {
      if (disabled || !(vehicle is EntitySmartFifthTrailer)) return null;
      Rule rule;
      if (byClass.TryGetValue(vehicle.entityClass, out rule)) return rule;
      rule = null;
      DynamicProperties properties = vehicle.vehicle != null ? vehicle.vehicle.Properties : null;
      string value = properties != null ? properties.GetString(Prop) : null;
      if (!string.IsNullOrEmpty(value)) {
        rule = new Rule { DeniedKey = properties.GetString(PropDenied) };
        List<string> tags = new List<string>();
        // For example, "waterJar, gas*, tag:liquid" gives Names {waterJar}, Prefixes {gas} and the
        // tag liquid. A lone "*" adds an empty prefix, which matches every item name.
        foreach (string part in value.Split(',')) {
          string word = part.Trim();
          if (word.Length == 0) continue;
          if (word.StartsWith("tag:", StringComparison.Ordinal)) tags.Add(word.Substring(4));
          else if (word.EndsWith("*", StringComparison.Ordinal)) rule.Prefixes.Add(word.Substring(0, word.Length - 1));
          else rule.Names.Add(word);
        }
        // HasTags separates "no tags given" from a parsed tag set, so Allows skips the tag test
        // when no tags were listed.
        if (tags.Count > 0) { rule.Tags = FastTags<TagGroup.Global>.Parse(string.Join(",", tags.ToArray())); rule.HasTags = true; }
      }
      byClass[vehicle.entityClass] = rule;
      return rule;
    }

    internal static bool Allows(Rule rule, ItemStack stack) {
      // A null rule means the vehicle is unrestricted, and an empty slot is always accepted.
      if (rule == null || stack == null || stack.IsEmpty()) return true;
      ItemClass item = stack.itemValue != null ? stack.itemValue.ItemClass : null;
      // A stack whose item class can't be resolved is refused.
      if (item == null) return false;
      string name = item.GetItemName();
      if (rule.Names.Contains(name)) return true;
      for (int i = 0; i < rule.Prefixes.Count; i++) if (name.StartsWith(rule.Prefixes[i], StringComparison.Ordinal)) return true;
      // Checks run in order: exact name, then prefix, then tags. Name tests are ordinal, so they
      // are case-sensitive.
      return rule.HasTags && item.HasAnyTags(rule.Tags);
    }

    internal static void Register(EntitySmartFifthTrailer trailer) {
      // Only trailers that have a rule are tracked, so Refuses never scans unrestricted vehicles.
      try { if (Of(trailer) != null) trailers[trailer.entityId] = trailer; }
      catch (Exception exception) {
        disabled = true;
        Debug.LogWarning("[SELREFEN Roadmaster] Feature off: the tankers' storage rules (" + exception.GetType().Name + ": " + exception.Message + ").");
      }
    }

    // true when this bag belongs to a tanker and the stack is not for it.
    internal static bool Refuses(Bag bag, ItemStack stack) {
      if (disabled || bag == null || trailers.Count == 0) return false;
      EntitySmartFifthTrailer receiver = null;
      gone.Clear();
      foreach (KeyValuePair<int, EntitySmartFifthTrailer> known in trailers) {
        EntitySmartFifthTrailer trailer = known.Value;
        if (trailer == null || trailer.IsDead()) { gone.Add(known.Key); continue; }
        // The bag is matched by reference. If several trailers hold the same bag, the last one
        // enumerated wins.
        if (trailer.bag == bag) receiver = trailer;
      }
      for (int i = 0; i < gone.Count; i++) trailers.Remove(gone[i]);
      if (receiver == null) return false;
      Rule rule = Of(receiver);
      if (Allows(rule, stack)) return false;
      Deny(rule);
      return true;
    }

    internal static void Deny(Rule rule) {
      World world = GameManager.Instance != null ? GameManager.Instance.World : null;
      EntityPlayerLocal player = world != null ? world.GetPrimaryPlayer() : null;
      // nextTip is shared by every tanker. Inside the 1.5 s window the tooltip is skipped, but the
      // caller still refuses the stack.
      if (player == null || Time.time < nextTip) return;
      nextTip = Time.time + 1.5f;
      // Falls back to a fixed key when the rule has no denial key of its own.
      string key = rule != null && !string.IsNullOrEmpty(rule.DeniedKey) ? rule.DeniedKey : "selrefenTankDenied";
      GameManager.ShowTooltip(player, Localization.Get(key, false), string.Empty, "ui_denied", null, false, false, 0f);
    }
  }

  internal static class SmartFifthNoStorage {
    // A mod that never sets the property keeps its own storage.
    // Prop is also the default message key; an explicit selrefenNoStorageKey may point to another string.
    internal const string Prop = "selrefenNoStorage";
    internal const string PropKey = "selrefenNoStorageKey";
    static readonly Dictionary<int, bool> byClass = new Dictionary<int, bool>();
    static readonly Dictionary<int, string> keyByClass = new Dictionary<int, string>();
    static readonly Dictionary<int, EntitySmartFifthTrailer> trailers = new Dictionary<int, EntitySmartFifthTrailer>();
    static readonly List<int> gone = new List<int>();
    static float nextTip;
    static bool disabled;

    internal static bool Of(EntityVehicle vehicle) {
      if (disabled || !(vehicle is EntitySmartFifthTrailer)) return false;
      bool value;
      if (byClass.TryGetValue(vehicle.entityClass, out value)) return value;
      DynamicProperties properties = vehicle.vehicle != null ? vehicle.vehicle.Properties : null;
      // Only "true", in any letter case, turns the feature on. Any other value, or no value,
      // leaves storage enabled.
      value = properties != null && string.Equals(properties.GetString(Prop), "true", StringComparison.OrdinalIgnoreCase);
      string key = properties != null ? properties.GetString(PropKey) : null;
      // The key is cached next to the flag, so KeyOf can read it without parsing the properties
      // again.
      keyByClass[vehicle.entityClass] = string.IsNullOrEmpty(key) ? Prop : key;
      byClass[vehicle.entityClass] = value;
      return value;
    }

    internal static string KeyOf(EntityVehicle vehicle) {
      string key;
      // Returns Prop for a null vehicle or a class without the feature, and Deny then uses it as
      // the message key.
      return vehicle != null && Of(vehicle) && keyByClass.TryGetValue(vehicle.entityClass, out key) ? key : Prop;
    }

    internal static void Register(EntitySmartFifthTrailer trailer) {
      try { if (Of(trailer)) trailers[trailer.entityId] = trailer; }
      catch (Exception exception) {
        disabled = true;
        Debug.LogWarning("[SELREFEN Roadmaster] Feature off: storage off on the trailers that carry vehicles (" + exception.GetType().Name + ": " + exception.Message + ").");
      }
    }

    internal static bool RefusesInto(Bag bag) {
      if (disabled || bag == null || trailers.Count == 0) return false;
      EntitySmartFifthTrailer receiver = null;
      gone.Clear();
      foreach (KeyValuePair<int, EntitySmartFifthTrailer> known in trailers) {
        EntitySmartFifthTrailer trailer = known.Value;
        if (trailer == null || trailer.IsDead()) { gone.Add(known.Key); continue; }
        if (trailer.bag == bag) receiver = trailer;
      }
      for (int i = 0; i < gone.Count; i++) trailers.Remove(gone[i]);
      // Every stack offered to a registered trailer's bag is refused, whatever the item is.
      if (receiver != null) Deny(KeyOf(receiver));
      return receiver != null;
    }

    internal static void Deny(string key) {
      World world = GameManager.Instance != null ? GameManager.Instance.World : null;
      EntityPlayerLocal player = world != null ? world.GetPrimaryPlayer() : null;
      if (player == null || Time.time < nextTip) return;
      nextTip = Time.time + 1.5f;
      GameManager.ShowTooltip(player, Localization.Get(string.IsNullOrEmpty(key) ? Prop : key, false), string.Empty, "ui_denied", null, false, false, 0f);
    }

    /// <summary>
    /// True only when the class has no storage and the bag is empty. A null slot array counts as
    /// empty, so the storage can be hidden without stranding any items.
    /// </summary>
    internal static bool Hides(EntitySmartFifthTrailer trailer) {
      if (!Of(trailer)) return false;
      ItemStack[] slots = SmartFifthLoads.Slots(trailer.bag);
      for (int slot = 0; slots != null && slot < slots.Length; slot++) {
        ItemStack stack = slots[slot];
        if (stack != null && !stack.IsEmpty()) return false;
      }
      return true;
    }
  }
}
