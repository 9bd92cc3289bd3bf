/*
 * Tracks the ability being aimed and draws an indicator at the aimed world point. UITargetingStart
 * stores the caster and attack. The touch-position setters move or clear the aim. Update, run each
 * frame, shows the indicator only while an attack, an aim point and a camera exist and IsHidden is
 * off. UITargetingEnd clears everything. A separate detail text describes one ability.
 */
using Mk.Common.Gamecore;
using UnityEngine;
using UnityEngine.UI;

// GveUI_Targeting - the aim of an ability being targeted and the detail of an ability
public class GveUI_Targeting : MonoBehaviour
{
    private GveCharacter caster;
    private MkAttack attack;
    /// <summary>
    /// The aimed point on the map, while there is one.
    /// </summary>
    public Vector3? TouchPosition { get; private set; }
    private GameObject indicator;
    private Text textTargeting;
    private Text textDetail;
    private Canvas canvas;

    /// <summary>
    /// While set, the aim is not drawn, e.g. while the pointer is over the UI.
    /// </summary>
    public bool IsHidden { get; set; }

    public void Init(Canvas canvas)
    {
        this.canvas = canvas;
        indicator = GveUtil.FindChild(gameObject, "ImageTargetingIndicator");
        indicator.GetComponent<Image>().raycastTarget = false;
        textTargeting = GveUtil.FindComponent<Text>(gameObject, "TextTargeting");
        textDetail = GveUtil.FindComponent<Text>(gameObject, "TextAbilityDetail");
        // The child lookups must come first, since both of these calls use the found objects.
        UITargetingEnd();
        HideAbilityDetail();
    }

    public bool CanTarget(GveCharacter unit)
    {
        // Only unit-targeted attacks qualify, and the target must be alive and on the other team
        // from the caster.
        return attack != null && attack.TargetType == MkAttackTargetType.Unit && unit.IsAlive && unit.IsThisTeam != caster.IsThisTeam;
    }

    public void UITargetingStart(GveCharacter caster, MkAttack attack)
    {
        this.caster = caster;
        this.attack = attack;
        // Clears any aim left from an earlier targeting, so the indicator stays hidden until a new
        // position is set.
        TouchPosition = null;
        textTargeting.text = "Aim " + attack.Name;
        textTargeting.gameObject.SetActive(true);
    }

    public void UITargetingEnd()
    {
        caster = null;
        attack = null;
        TouchPosition = null;
        textTargeting.gameObject.SetActive(false);
        indicator.SetActive(false);
    }

    public void SetTargetingUITouchPosition(Vector3 position)
    {
        TouchPosition = position;
    }

    public void ClearTargetingUITouchPosition()
    {
        TouchPosition = null;
    }

    public void Update(long tRender)
    {
        Camera camera = Camera.main;
        bool isShown = attack != null && TouchPosition.HasValue && !IsHidden && camera != null;
        indicator.SetActive(isShown);
        if (isShown)
        {
            Vector3 screen = camera.WorldToScreenPoint(TouchPosition.Value);
            ((RectTransform)indicator.transform).anchoredPosition = new Vector2(screen.x, screen.y) / canvas.scaleFactor;
        }
    }

    public void ShowAbilityDetail(GveCharacter character, MkAbilitySnapshot ability)
    {
        textDetail.text = character.name + ": " + ability.Attack;
        textDetail.gameObject.SetActive(true);
    }

    public void HideAbilityDetail()
    {
        textDetail.gameObject.SetActive(false);
    }
}
