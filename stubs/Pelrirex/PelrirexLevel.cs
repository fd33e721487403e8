// Stand-in for the game: a plain level as the game would start it (ground, camera, HUD, the local character, a rope
// spool with its anchor prefabs) and characters for the other room players.
using Peak.UI;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.UI;

public static class PelrirexLevel
{
    private const string LitShader = "Universal Render Pipeline/Lit";

    /// <summary>Builds the level; the local character stands at the origin, owned by the local player.</summary>
    public static Character Load()
    {
        GameObject ground = new GameObject("Terrain");
        ground.layer = LayerMask.NameToLayer(HelperFunctions.TerrainLayer);
        BoxCollider box = ground.AddComponent<BoxCollider>();
        box.size = new Vector3(400f, 2f, 400f);
        box.center = new Vector3(0f, -1f, 0f);

        new GameObject("MainCamera", typeof(MainCamera), typeof(MainCameraMovement));
        new GameObject("GamefeelHandler", typeof(GamefeelHandler));
        new GameObject("Interaction", typeof(Interaction));
        new GameObject("SFX_Player", typeof(SFX_Player));
        BuildHud();
        BuildRopeSpool(new Vector3(3f, 0f, -3f));
        return AddCharacter(PhotonNetwork.LocalPlayer, Vector3.zero);
    }

    /// <summary>A character (feet at the position) whose PhotonView belongs to that player.</summary>
    public static Character AddCharacter(Player owner, Vector3 position)
    {
        GameObject root = new GameObject("Character " + owner.NickName);
        root.SetActive(false);
        root.transform.position = position;
        Character character = root.AddComponent<Character>();
        CharacterRefs refs = character.refs;
        refs.view = root.AddComponent<PhotonView>();
        refs.view.Owner = owner;
        refs.afflictions = root.AddComponent<CharacterAfflictions>();
        refs.items = root.AddComponent<CharacterItems>();
        refs.input = root.AddComponent<CharacterInput>();
        refs.animator = root.AddComponent<Animator>();
        root.AddComponent<CharacterAnimations>();
        root.AddComponent<CharacterRagdoll>();
        root.AddComponent<CharacterGrabbing>();

        Transform body = root.transform;
        Child(body, "Torso", new Vector3(0f, 1.1f, 0f)).gameObject.AddComponent<Bodypart>().partType = BodypartType.Torso;
        Child(body, "Hand_R", new Vector3(0.3f, 1.2f, 0.3f)).gameObject.AddComponent<Bodypart>().partType = BodypartType.Hand_R;
        Child(body, "Hand_L", new Vector3(-0.3f, 1.2f, 0.3f)).gameObject.AddComponent<Bodypart>().partType = BodypartType.Hand_L;
        refs.animationLookTransform = Child(body, "AnimationLook", new Vector3(0f, 1.6f, 0f));
        refs.animationItemTransform = Child(body, "AnimationItem", new Vector3(0f, 1.3f, 0.5f));
        refs.IKHandTargetRight = Child(body, "IKHandTargetRight", new Vector3(0.3f, 1.2f, 0.3f));
        refs.IKHandTargetLeft = Child(body, "IKHandTargetLeft", new Vector3(-0.3f, 1.2f, 0.3f));
        Transform rig = Child(body, "IK Rig", Vector3.zero);
        refs.ikRig = Weightless(rig);
        refs.ikRight = Weightless(Child(rig, "IK Right", Vector3.zero));
        refs.ikLeft = Weightless(Child(rig, "IK Left", Vector3.zero));

        root.SetActive(true);
        return character;
    }

    private static Rig Weightless(Transform transform)
    {
        Rig rig = transform.gameObject.AddComponent<Rig>();
        rig.weight = 0f;
        return rig;
    }

    private static void BuildHud()
    {
        Transform canvas = new GameObject("HUD", typeof(RectTransform), typeof(Canvas)).transform;
        Material uiMaterial = new Material(Shader.Find("UI/Default"));
        GUIManager gui = canvas.gameObject.AddComponent<GUIManager>();

        gui.reticleDefault = Ui("ReticleDefault", canvas, Vector2.zero, new Vector2(24f, 24f)).gameObject;
        gui.reticleDefaultImage = Picture(gui.reticleDefault.transform, uiMaterial, gui.reticleColorDefault);
        gui.reticleRope = Ui("ReticleRope", canvas, Vector2.zero, new Vector2(32f, 32f)).gameObject;
        Picture(gui.reticleRope.transform, uiMaterial, gui.reticleColorDefault);
        gui.reticleRope.AddComponent<ScaleOnEnable>();
        gui.reticleList.Add(gui.reticleDefault);
        gui.reticleList.Add(gui.reticleRope);

        gui.interactPromptPrimary = Ui("InteractPrompt", canvas, new Vector2(0f, -80f), new Vector2(300f, 30f)).gameObject;
        Transform key = Ui("Key", gui.interactPromptPrimary.transform, new Vector2(-60f, 0f), new Vector2(30f, 30f));
        key.gameObject.AddComponent<TextMeshProUGUI>();
        key.gameObject.AddComponent<InputIcon>();
        Transform action = Ui("Action", gui.interactPromptPrimary.transform, new Vector2(60f, 0f), new Vector2(200f, 30f));
        gui.interactPromptText = action.gameObject.AddComponent<TextMeshProUGUI>();
        action.gameObject.AddComponent<LocalizedText>();
        gui.interactNameText = Ui("InteractName", canvas, new Vector2(0f, -50f), new Vector2(300f, 30f)).gameObject.AddComponent<TextMeshProUGUI>();

        Material gaugeMaterial = new Material(Shader.Find("Scouts/UI_Rope"));
        Transform gauge = Ui("UI_Rope", canvas, new Vector2(-600f, -400f), new Vector2(300f, 30f));
        Picture(Ui("Icon", gauge, new Vector2(-170f, 0f), new Vector2(30f, 30f)), uiMaterial, Color.white);
        gui.ui_rope = gauge.gameObject.AddComponent<UI_Rope>();
        gui.ui_rope.rope = Picture(Ui("Rope", gauge, Vector2.zero, new Vector2(300f, 20f)), gaugeMaterial, Color.white);
        gui.ui_rope.ropeEnd = Picture(Ui("RopeEnd", gauge, Vector2.zero, new Vector2(20f, 30f)), gaugeMaterial, Color.white);

        Transform progress = Ui("UseItemProgress", canvas, Vector2.zero, new Vector2(60f, 60f));
        UI_UseItemProgress useItem = progress.gameObject.AddComponent<UI_UseItemProgress>();
        useItem.fill = Picture(Ui("Fill", progress, Vector2.zero, new Vector2(60f, 60f)), uiMaterial, Color.white);

        Transform levels = Ui("AudioLevels", canvas, new Vector2(700f, 300f), new Vector2(300f, 400f));
        Transform row = Ui("AudioLevelSlider", levels, Vector2.zero, new Vector2(300f, 40f));
        AudioLevelSlider slider = row.gameObject.AddComponent<AudioLevelSlider>();
        slider.m_PlayerUI = row.gameObject.AddComponent<PlayerUI>();
        slider.m_PlayerUI.playerAvatar = Picture(Ui("Avatar", row, new Vector2(-120f, 0f), new Vector2(40f, 40f)), uiMaterial, Color.white);
        slider.icon = Picture(Ui("VolumeIcon", row, new Vector2(60f, 0f), new Vector2(30f, 30f)), uiMaterial, Color.white);
        Ui("Kick", row, new Vector2(120f, 0f), new Vector2(30f, 30f)).gameObject.AddComponent<KickButton>();
        row.gameObject.SetActive(false);
        levels.gameObject.AddComponent<AudioLevels>().sliderPrefab = slider;

        Transform log = Ui("PlayerConnectionLog", canvas, new Vector2(-700f, 300f), new Vector2(400f, 300f));
        Ui("Text", log, Vector2.zero, new Vector2(400f, 300f)).gameObject.AddComponent<TextMeshProUGUI>();
        log.gameObject.AddComponent<PlayerConnectionLog>();
    }

    /// <summary>The spool item lying on the ground, and its anchor prefabs kept under an inactive holder.</summary>
    private static void BuildRopeSpool(Vector3 position)
    {
        Material material = new Material(Shader.Find(LitShader));
        Transform prefabs = new GameObject("Prefabs").transform;
        prefabs.gameObject.SetActive(false);
        RopeTier tier = new RopeTier
        {
            anchorPrefab = Anchor("RopeAnchor", prefabs, false, material),
            anchorPreview = Anchor("RopeAnchorPreview", prefabs, true, material),
            ropeMaterial = new Material(Shader.Find("Scouts/Rope")),
        };
        tier.ropeMaterial.SetFloat("_RopeCutoff", 1f);

        GameObject item = new GameObject("RopeSpool");
        item.transform.position = position;
        item.AddComponent<Item>();
        RopeSpool spool = item.AddComponent<RopeSpool>();
        spool.ropeTier = tier;
        spool.ropeSpoolTf = Visual("Spool", item.transform, new Vector3(0f, 0.15f, 0f), material);
        spool.ropeStart = Child(spool.ropeSpoolTf, "RopeStart", new Vector3(0f, 0.1f, 0.1f));
        spool.ropeBase = Child(spool.ropeSpoolTf, "RopeBase", Vector3.zero);
        Child(item.transform, "Hand_R", new Vector3(0.15f, 0.15f, 0f));
        Child(item.transform, "Hand_L", new Vector3(-0.15f, 0.15f, 0f));
    }

    /// <summary>Solid and ghost parts and the rope point; only the solid prefab's hook has a collider.</summary>
    private static GameObject Anchor(string name, Transform parent, bool preview, Material material)
    {
        GameObject root = new GameObject(name);
        root.transform.SetParent(parent, false);
        RopeAnchor anchor = root.AddComponent<RopeAnchor>();
        anchor.normalPart = Visual("Normal", root.transform, Vector3.zero, material).gameObject;
        Transform hook = Visual("Hook", anchor.normalPart.transform, new Vector3(0f, 0.3f, 0f), material);
        if (!preview)
        {
            SphereCollider shape = hook.gameObject.AddComponent<SphereCollider>();
            shape.center = new Vector3(0f, 0.1f, 0f);
            shape.radius = 0.1f;
        }
        anchor.ghostPart = Visual("Ghost", root.transform, Vector3.zero, material).gameObject;
        anchor.anchorPoint = Child(root.transform, "AnchorPoint", new Vector3(0f, 0.4f, 0f));
        anchor.Ghost = preview;
        return root;
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }

    private static Transform Visual(string name, Transform parent, Vector3 localPosition, Material material)
    {
        Transform visual = Child(parent, name, localPosition);
        visual.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        visual.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
        return visual;
    }

    private static Transform Ui(string name, Transform parent, Vector2 position, Vector2 size)
    {
        RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    private static Image Picture(Transform target, Material material, Color color)
    {
        Image image = target.gameObject.AddComponent<Image>();
        image.material = material;
        image.color = color;
        return image;
    }
}
