using System.Collections.Generic;

namespace FenleZo.Data
{
    /// @brief 패시브 트리 노드 (passivetree.js PASSIVE_TREE 항목).
    /// 정적 테이블이라 노드 인스턴스는 한 번만 만들어지고 참조만 쓰인다.
    public sealed class PassiveNode
    {
        /// <summary>
        /// Because saves refer to nodes by this id, renaming an id breaks existing saves.
        /// </summary>
        public string Id;                       // 고유 id — 저장에 사용
        public string Name;                     // 표시 이름
        public string Desc;                     // 효과 설명
        public string Icon;                     // 아이콘 key
        public string IconUrl;                  // 아이콘 경로
        public string Info;                     // 추가 메타
        public PassiveBranch Branch;            // 가지
        public PassiveKind Kind;               // 노드 종류
        public float Cost;                      // 포인트 비용
        public float X, Y;                      // 그리드 배치
        /// <summary>
        /// Links hold ids, not node references, so each id must match another node's Id.
        /// </summary>
        public List<string> Links = new List<string>();  // 연결된 다른 노드 id
        public PassiveAura Aura;                // 오라 타입
        /// <summary>
        /// This is only used by skill-kind nodes; other node kinds can leave it empty.
        /// </summary>
        public string SkillId;                  // 연결 스킬 id(skill 노드)
    }
}
