/*
 * Unity event handler for the now-playing window. Dragging moves it by the pointer's travel as a
 * percentage of the screen size in canvas units, scrolling resizes it, and the settings are saved
 * when a drag ends. All state lives in Owner, and nothing happens without an Owner or canvas.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Jukebox.LimbusCompany
{
    // 小窗拖拽器：拖动移动小窗，滚轮调整大小。
    public sealed class NowPlayingDragHandler :
        MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public LimbusCompanyLyricsOverlay Owner;

        /// <summary>
        /// Pointer position and anchor percentages captured at drag start. Each drag step is
        /// measured from these, not from the previous step.
        /// </summary>
        private Vector2 _startPointer;
        private float _startPercentX;
        private float _startPercentY;

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (Owner == null)
            {
                return;
            }
            RectTransform canvas = Owner.NowPlayingCanvasRect;
            if (canvas == null)
            {
                return;
            }
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvas, eventData.position, eventData.pressEventCamera, out _startPointer);
            Vector2 p = Owner.GetNowPlayingAnchorPercent();
            _startPercentX = p.x;
            _startPercentY = p.y;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (Owner == null)
            {
                return;
            }
            RectTransform canvas = Owner.NowPlayingCanvasRect;
            if (canvas == null)
            {
                return;
            }
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    canvas, eventData.position, eventData.pressEventCamera, out local))
            {
                return;
            }
            // Screen size is converted to canvas units; if that comes out at 1 or less, the canvas
            // rect size is used instead.
            float scale = Owner.WindowCanvasScale;
            float width = Screen.width / scale;
            float height = Screen.height / scale;
            if (width <= 1f || height <= 1f)
            {
                Rect rect = canvas.rect;
                width = rect.width;
                height = rect.height;
            }
            if (width <= 0f || height <= 0f)
            {
                return;
            }
            // Example: at scale 1 on a 1920-wide screen, moving 96 units right gives dx = 5, so
            // the X percent grows by 5.
            float dx = (local.x - _startPointer.x) / width * 100f;
            float dy = (local.y - _startPointer.y) / height * 100f;
            // dy is subtracted, so moving the pointer up (positive local y) lowers the Y percent.
            // Saving is left to OnEndDrag.
            Owner.SetNowPlayingAnchorPercent(_startPercentX + dx, _startPercentY - dy, false);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            Owner?.SaveNowPlayingSettings();
        }

        public void OnScroll(PointerEventData eventData)
        {
            Owner?.ScrollNowPlayingSize(eventData.scrollDelta.y);
        }
    }
}
