using Mk.Common.Gamecore;
using UnityEngine;
using UnityEngine.UI;

// GveUI_Targeting - the aim of an ability being targeted and the detail of an ability
public class GveUI_Targeting : MonoBehaviour
{
    private GveCharacter caster;
    private MkAttack attack;
    private Vector3? touchPosition;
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
        textTargeting = GveUtil.FindComponent<Text>(gameObject, "TextTargeting");
        textDetail = GveUtil.FindComponent<Text>(gameObject, "TextAbilityDetail");
        UITargetingEnd();
        HideAbilityDetail();
    }

    public bool CanTarget(GveCharacter unit)
    {
        return attack != null && attack.TargetType == MkAttackTargetType.Unit && unit.IsAlive && unit != caster;
    }

    public void UITargetingStart(GveCharacter caster, MkAttack attack)
    {
        this.caster = caster;
        this.attack = attack;
        touchPosition = null;
        textTargeting.text = "Aim " + attack.Name;
        textTargeting.gameObject.SetActive(true);
    }

    public void UITargetingEnd()
    {
        caster = null;
        attack = null;
        touchPosition = null;
        textTargeting.gameObject.SetActive(false);
        indicator.SetActive(false);
    }

    public void SetTargetingUITouchPosition(Vector3 position)
    {
        touchPosition = position;
    }

    public void ClearTargetingUITouchPosition()
    {
        touchPosition = null;
    }

    public void Update(long tRender)
    {
        Camera camera = Camera.main;
        bool isShown = attack != null && touchPosition.HasValue && !IsHidden && camera != null;
        indicator.SetActive(isShown);
        if (isShown)
        {
            Vector3 screen = camera.WorldToScreenPoint(touchPosition.Value);
            ((RectTransform)indicator.transform).anchoredPosition = new Vector2(screen.x, screen.y) / canvas.scaleFactor;
        }
    }

    public void ShowAbiilityDetail(GveCharacter character, MkAbilitySnapshot ability)
    {
        textDetail.text = character.name + ": " + ability.Attack;
        textDetail.gameObject.SetActive(true);
    }

    public void HideAbilityDetail()
    {
        textDetail.gameObject.SetActive(false);
    }
}
