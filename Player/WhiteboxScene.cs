using UnityEngine;
using static UnityEngine.PrimitiveType;

public static class WhiteboxScene
{
    /// <summary>
    /// A null shape gives an empty GameObject used for grouping. Position and scale are local to
    /// the parent, so children of scaled primitives inherit that scale.
    /// </summary>
    internal static Transform Part(string name, Transform parent, PrimitiveType? shape, float x, float y, float z, float sx = 1, float sy = 1, float sz = 1)
    {
        var part = shape == null ? new GameObject(name) : GameObject.CreatePrimitive(shape.Value);
        part.name = name;
        // Passing false keeps the coordinates set below as local values instead of preserving a
        // world pose.
        part.transform.SetParent(parent, false);
        part.transform.localPosition = new Vector3(x, y, z);
        part.transform.localScale = new Vector3(sx, sy, sz);
        return part.transform;
    }

    public static void Build(bool validation)
    {
        // Built inactive so that every Awake sees the references, as a loaded Unity scene's would.
        var scene = new GameObject("Whitebox").transform;
        scene.gameObject.SetActive(false);
        var cam = Part("Main Camera", scene, null, 0, 1.6f, -4);
        // The tag lets Camera.main find this camera.
        cam.gameObject.tag = "MainCamera";
        var view = cam.gameObject.AddComponent<Camera>();
        view.orthographic = true;
        // Orthographic size is half the view height, so 2 shows 4 world units from top to bottom.
        view.orthographicSize = 2;
        var orbit = cam.gameObject.AddComponent<WhiteboxOrbitCamera>();

        var cat = Part("Cat", scene, null, 0, .38f, 0);
        cat.rotation = Quaternion.Euler(0, 65, 0);
        var visual = Part("visual", cat, null, 0, 0, 0);
        Part("Body", visual, Sphere, 0, 0, 0, .34f, .3f, .7f);
        var tail = Part("Tail", visual, Cylinder, 0, .1f, .42f, .05f, .2f, .05f);
        var paw = Part("LeftPaw", visual, Sphere, -.1f, -.3f, -.25f, .08f, .08f, .1f);
        var head = Part("Head", visual, null, 0, .2f, -.38f);
        Part("Skull", head, Sphere, 0, 0, 0, .3f, .28f, .28f);
        var leftEar = Part("LeftEar", head, Cube, -.09f, .15f, 0, .07f, .12f, .03f);
        var rightEar = Part("RightEar", head, Cube, .09f, .15f, 0, .07f, .12f, .03f);
        var leftEye = Part("LeftEye", head, Sphere, -.07f, .03f, -.13f, .06f, .07f, .035f);
        var rightEye = Part("RightEye", head, Sphere, .07f, .03f, -.13f, .06f, .07f, .035f);
        var mouth = Part("Mouth", head, Cube, 0, -.07f, -.14f, .08f, .02f, .02f);
        var tongue = Part("Tongue", head, Cube, 0, -.1f, -.14f, .04f, .01f, .06f);
        // The hand is a child of the cat, not of visual, so it moves with the cat but not with
        // changes made to visual.
        var hand = Part("TouchHand", cat, Sphere, 0, .6f, 0, .12f, .05f, .16f);

        GameObject Bowl(string name, float x, float z)
        {
            var bowl = Part(name, scene, Cylinder, x, .05f, z, .34f, .05f, .34f);
            // Contents scale is relative to the bowl: .8 × .34 gives .272 wide and .6 × .05 gives
            // .03 tall.
            Part("Contents", bowl, Cylinder, 0, .6f, 0, .8f, .6f, .8f);
            return bowl.gameObject;
        }
        // Anchors share the cat's starting height of .38.
        Transform Anchor(string name, float x, float z) => Part(name + "Anchor", scene, null, x, .38f, z);

        var whitebox = new GameObject("CatWhitebox");
        whitebox.transform.SetParent(scene, false);
        var bridge = whitebox.AddComponent<CatPresentationBridge>();
        var movement = bridge.movement = whitebox.AddComponent<CatMovementPresenter>();
        movement.cat = cat;
        // The food and water anchors share their bowl's x but lie .45 nearer the camera on z (.55
        // against 1, .75 against 1.2). The bed and litter anchors sit on their items.
        movement.food = Anchor("Food", -.9f, .55f);
        movement.water = Anchor("Water", -.2f, .75f);
        movement.bed = Anchor("Bed", 1.8f, .8f);
        movement.litter = Anchor("Litter", 1.9f, -.7f);
        movement.toy = Anchor("Toy", .6f, -.6f);
        movement.player = Anchor("Player", .2f, -1.2f);
        movement.explore = Anchor("Explore", 1, .3f);
        var items = bridge.items = whitebox.AddComponent<CatItemPresenter>();
        items.foodBowl = Bowl("FoodBowl", -.9f, 1);
        items.waterBowl = Bowl("WaterBowl", -.2f, 1.2f);
        items.bed = Part("Bed", scene, Cube, 1.8f, .06f, .8f, .9f, .12f, .7f).gameObject;
        items.litterBox = Part("LitterBox", scene, Cube, 1.9f, .09f, -.7f, .7f, .18f, .55f).gameObject;
        items.toy = Part("Toy", scene, Sphere, .9f, .07f, -.9f, .14f, .14f, .14f).gameObject;
        var animation = bridge.animationPresenter = whitebox.AddComponent<CatAnimationPresenter>();
        animation.visual = visual; animation.head = head; animation.tail = tail; animation.leftEar = leftEar; animation.rightEar = rightEar; animation.leftEye = leftEye; animation.rightEye = rightEye;
        animation.viewerCamera = view; animation.mouth = mouth; animation.tongue = tongue; animation.leftPaw = paw;
        animation.foodBowl = items.foodBowl.transform; animation.waterBowl = items.waterBowl.transform;
        bridge.audioPresenter = whitebox.AddComponent<CatAudioPresenter>();
        var touch = bridge.touchPresenter = whitebox.AddComponent<CatTouchPresenter>();
        touch.hand = hand; touch.head = head;
        var captions = bridge.captions = whitebox.AddComponent<CatActionCaptionPresenter>();
        captions.head = head; captions.viewCamera = view;

        var client = whitebox.AddComponent<CatWhiteboxClient>();
        client.bridge = bridge;
        var debug = whitebox.AddComponent<CatDebugPresenter>();
        debug.client = client; debug.orbitCamera = orbit;
        var interaction = cat.gameObject.AddComponent<CatInteractionPresenter>();
        interaction.client = client; interaction.viewCamera = view;
        // Added while the scene is still inactive, so this Awake also runs only after every
        // reference is set.
        if (validation) whitebox.AddComponent<WhiteboxRuntimeValidation>();
        // Activating last runs every Awake and OnEnable with the whole object graph already wired.
        scene.gameObject.SetActive(true);
    }
}
