/*
 * Forwards pointer events from the terminal grid. QuavevioSlot hands every click, drag, drop and
 * hover event to its TerminalGui owner, passing itself wherever the owner must know which slot was
 * hit. QuavevioHover only calls whichever of its Enter and Exit actions is set.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUAVEVIO
{
    // One slot of the terminal's own grid, with its own icon, count and tooltip, and the drag
    // and click handling passed on to its owner.
    internal class QuavevioSlot : MonoBehaviour, IPointerClickHandler, IBeginDragHandler, IDragHandler,
        IEndDragHandler, IDropHandler, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Must be set before any pointer event arrives, because every handler below calls it
        /// without a null check.
        /// </summary>
        public TerminalGui Owner;
        public SlotKind Kind;
        public int Index;
        public Image Background, Icon;
        public TMP_Text Count;
        public Color Idle;
        public GameObject Highlight;
        public UITooltip Tip;
        public string TipTopic = "", TipText = "";

        /// <summary>
        /// Skipped while the event reports a drag, so releasing a drag does not also count as a
        /// click.
        /// </summary>
        public void OnPointerClick(PointerEventData e) { if (!e.dragging) Owner.SlotClicked(this, e); }
        public void OnBeginDrag(PointerEventData e) { Owner.DragBegin(this, e); }
        public void OnDrag(PointerEventData e) => Owner.DragMove(e);
        public void OnEndDrag(PointerEventData e) => Owner.DragEnd(e);
        public void OnDrop(PointerEventData e) => Owner.DroppedOn(this);
        public void OnPointerEnter(PointerEventData e) => Owner.HoverEnter(this);
        public void OnPointerExit(PointerEventData e) => Owner.HoverExit();
    }

    // Enter/exit hover zone.
    internal class QuavevioHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public System.Action Enter, Exit;

        public void OnPointerEnter(PointerEventData e) { if (Enter != null) Enter(); }
        public void OnPointerExit(PointerEventData e) { if (Exit != null) Exit(); }
    }
}
