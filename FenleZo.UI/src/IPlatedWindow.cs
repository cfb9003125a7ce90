using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>접시(플레이트) 위에 그려지는 중앙 창 — PlatedWindows 가 하나만 열어 두고,
    /// 렌더 쪽이 WindowRoot 를 접시의 렌더 타깃으로 옮긴다.</summary>
    public interface IPlatedWindow
    {
        bool IsOpen { get; }
        /// <summary>접시로 옮겨지는 컨테이너.</summary>
        VisualElement WindowRoot { get; }
        int PlateRtWidth { get; }
        int PlateRtHeight { get; }
        float PlateUiScale { get; }
        /// <summary>접시가 차지하는 화면 비율.</summary>
        float PlateScreenFrac { get; }
        /// <summary>다른 창이 앞으로 나올 때 불린다.</summary>
        void ClosePlated();
    }
}
