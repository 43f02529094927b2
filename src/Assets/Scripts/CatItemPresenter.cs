/*
 * Shows and hides the care-item objects by name. Single show and hide events toggle one object. A
 * whole frame can instead be copied onto every item's visibility and onto whether each bowl shows
 * its contents.
 */
using UnityEngine;
public class CatItemPresenter : MonoBehaviour {
    public GameObject foodBowl, waterBowl, litterBox, bed, toy;
    /// <summary>
    /// Unknown names map to null, so callers skip them.
    /// </summary>
    GameObject Item(string name) { switch (name) { case "FoodBowl": return foodBowl; case "WaterBowl": return waterBowl; case "LitterBox": return litterBox; case "Bed": return bed; case "Toy": return toy; default: return null; } }
    public void Consume(CatEvent e) { if (e.type != "ItemShow" && e.type != "ItemHide") return; var item = Item(e.itemType); if (item) item.SetActive(e.type == "ItemShow"); }
    /// <summary>
    /// A bowl's child named Contents is shown only while its supply value is above zero. Supplies
    /// other than foodBowlGrams and waterBowlMl are ignored.
    /// </summary>
    public void Synchronize(CatFrame f) { foreach (var item in f.items) { var gameObject = Item(item.name); if (gameObject) gameObject.SetActive(item.visible); } foreach (var supply in f.supplies) { var bowl = supply.name == "foodBowlGrams" ? foodBowl : supply.name == "waterBowlMl" ? waterBowl : null; if (!bowl) continue; var contents = bowl.transform.Find("Contents"); if (contents) contents.gameObject.SetActive(supply.value > 0); } }
    public void HideAll() { foreach (var name in new[] { "FoodBowl", "WaterBowl", "LitterBox", "Bed", "Toy" }) { var item = Item(name); if (item) item.SetActive(false); } }
}
