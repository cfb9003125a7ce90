using FenleZo.Sim;
using UnityEngine.UIElements;

namespace FenleZo.UI {
    /// <summary>
    /// 화면 조각. Build는 레이어의 요소 트리에 자기 노드를 붙인다.
    /// Tick은 매 프레임 불리며, 받은 Sim은 조회만 한다.
    /// </summary>
    public abstract class UIPanel {
        /// <summary>겹침 순서.</summary>
        public abstract int Z { get; }

        /// <summary>레이어의 루트에 자기 소유 노드를 붙인다.</summary>
        public abstract void Build(VisualElement parent);

        /// <summary>만든 패널의 루트 — 배치는 호출부 몫이다.</summary>
        public VisualElement Root { get; protected set; }

        private float _acc;

        /// <summary>Tick 스로틀 — interval 초마다 true가 한 번 나온다.</summary>
        protected bool Every(float dt, float interval) {
            _acc += dt;
            // Resets to zero instead of subtracting, so time past the interval is dropped and true
            // comes at most once per call.
            if (_acc < interval) { return false; }
            _acc = 0f;
            return true;
        }

        public virtual void Tick(Sim.Sim sim, float dt) { }

        /// <summary>이 패널이 떠 있는 동안 하단 월드 입력을 잠근다.</summary>
        public virtual bool BlocksWorldInput { get { return false; } }

        public virtual void SetVisible(bool on) {
            // Does nothing until Build has set Root.
            if (Root != null) { Root.style.display = on ? DisplayStyle.Flex : DisplayStyle.None; }
        }

        public virtual void Dispose() { }
    }
}
