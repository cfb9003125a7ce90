/*
 * Holds two fixed tables of skin targets that the builder can apply skins to. Building entries use
 * ids prefixed with "building:", and tower entries use blueprint ids. Each row pairs an id with a
 * display name, and every icon is left empty.
 */
using FenleZo.Build;

namespace FenleZo.Render.Builder3D
{
/// <summary>빌더의 스킨 적용 대상 목록.</summary>
public static class BuilderSkinTargets
{
	/// <summary>
	/// Entry order is the order the table exposes; ids must stay unique if callers deduplicate by
	/// id.
	/// </summary>
	public static readonly ModelSkinTarget[] BUILDING_LIST = new ModelSkinTarget[]
	{
		new ModelSkinTarget { Id = "building:campfire",  Name = "모닥불",      Icon = "" },
		new ModelSkinTarget { Id = "building:workbench", Name = "제작대",      Icon = "" },
		new ModelSkinTarget { Id = "building:anvil",     Name = "대장간",      Icon = "" },
		new ModelSkinTarget { Id = "building:sawmill",   Name = "제재소",      Icon = "" },
		new ModelSkinTarget { Id = "building:smelter",   Name = "제련소",      Icon = "" },
		new ModelSkinTarget { Id = "building:crusher",   Name = "분쇄기",      Icon = "" },
		new ModelSkinTarget { Id = "building:factory",   Name = "가공소",      Icon = "" },
		new ModelSkinTarget { Id = "building:paper_mill", Name = "종이 공방",  Icon = "" },
		new ModelSkinTarget { Id = "building:generator", Name = "발전기",      Icon = "" },
		new ModelSkinTarget { Id = "building:drill",     Name = "시추기",      Icon = "" },
		new ModelSkinTarget { Id = "building:storage",   Name = "창고",        Icon = "" },
		new ModelSkinTarget { Id = "building:farm",      Name = "농장",        Icon = "" },
		new ModelSkinTarget { Id = "building:house",     Name = "주거시설",    Icon = "" },
	};

	/// <summary>
	/// Tower ids follow a separate "bp_starter_tower_" naming and carry no "building:" prefix.
	/// </summary>
	public static readonly ModelSkinTarget[] TOWER_LIST = new ModelSkinTarget[]
	{
		new ModelSkinTarget { Id = "bp_starter_tower_archer", Name = "활 타워",        Icon = "" },
		new ModelSkinTarget { Id = "bp_starter_tower_spin",   Name = "회전 칼날 타워",  Icon = "" },
	};
}
}
