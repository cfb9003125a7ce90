/*
 * Holds per-species tuning for simulated animals and a factory that builds new Animal records from
 * it. Two helpers fill an AnimalDef for plant eaters and meat eaters, each fixing the fields its
 * diet does not use, and the species table is built once from them. MakeAnimal looks up that table
 * and draws sex, lifespan, breeding cooldown, hunger and facing from the caller's random
 * generator. It numbers animals from a shared static counter. Animal is the mutable record it
 * fills.
 */
using System;
using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Sim
{
  public static class Animals
  {
    /// <summary>
    /// Carnivore-only fields get fixed values here: zero attack, sight and range, StarveDays 99,
    /// HuntThresh 2.
    /// </summary>
    static AnimalDef Herb(string name,string babyName,float maxHp,float speed,float fleeSpeed,float wanderR,float stepMax,float fleeDetect,float spaceR,float breedMax,float herdCap,float breedCdDays,float gestation,float growth,float lifespan,bool layEgg,float hatchDays,int color,int babyColor,float size,float meat){return new AnimalDef{Name=name,BabyName=babyName,Diet=AnimalDiet.Herbivore,MaxHp=maxHp,Speed=speed,FleeSpeed=fleeSpeed,WanderR=wanderR,StepMax=stepMax,FleeDetect=fleeDetect,SpaceR=spaceR,BreedMax=breedMax,HerdCap=herdCap,BreedCdDays=breedCdDays,Gestation=gestation,Growth=growth,Lifespan=lifespan,LayEgg=layEgg,HatchDays=hatchDays,Atk=0,Sight=0,AttackR=0,StarveDays=99,HuntThresh=2f,Color=color,BabyColor=babyColor,Size=size,Meat=meat};}
    /// <summary>
    /// Carnivore definitions never lay eggs, since LayEgg is false and HatchDays is 0.
    /// </summary>
    static AnimalDef Carn(string name,string babyName,float maxHp,float speed,float fleeSpeed,float wanderR,float stepMax,float fleeDetect,float spaceR,float breedMax,float herdCap,float breedCdDays,float gestation,float growth,float lifespan,float atk,float sight,float attackR,float starveDays,float huntThresh,int color,int babyColor,float size,float meat){return new AnimalDef{Name=name,BabyName=babyName,Diet=AnimalDiet.Carnivore,MaxHp=maxHp,Speed=speed,FleeSpeed=fleeSpeed,WanderR=wanderR,StepMax=stepMax,FleeDetect=fleeDetect,SpaceR=spaceR,BreedMax=breedMax,HerdCap=herdCap,BreedCdDays=breedCdDays,Gestation=gestation,Growth=growth,Lifespan=lifespan,LayEgg=false,HatchDays=0,Atk=atk,Sight=sight,AttackR=attackR,StarveDays=starveDays,HuntThresh=huntThresh,Color=color,BabyColor=babyColor,Size=size,Meat=meat};}
    /// <summary>
    /// Arguments are positional, so one misplaced value shifts every later field. In the Chicken
    /// row, the 16th argument, true, is layEgg and 0.5 is its hatch days. Wolf, Bear, Tiger and
    /// Lion pass 0 for fleeDetect.
    /// </summary>
    public static readonly Dictionary<AnimalSpecies,AnimalDef> ANIMAL_DEFS=new Dictionary<AnimalSpecies,AnimalDef>{
      {AnimalSpecies.Chicken,Herb("닭","병아리",5,0.85f,2.7f,7f,1.5f,5.5f,1.5f,6f,9f,5f,1f,1f,4f,true,0.5f,0xf0ead6,0xffd23b,0.42f,1f)},
      {AnimalSpecies.Duck,Herb("오리",null,5,0.85f,2.7f,8f,1.5f,5.5f,1.5f,6f,9f,5f,1f,1f,15f,false,0f,0xeae3c2,0xfff0c0,0.44f,1f)},
      {AnimalSpecies.Pig,Herb("돼지",null,10,1.05f,3f,6f,1.4f,4f,2.6f,4f,6f,7f,2f,3f,24f,false,0f,0xf4a0c4,0xf8c8da,0.6f,2f)},
      {AnimalSpecies.Cow,Herb("소",null,15,0.65f,2.6f,6f,1.6f,4f,3.6f,3f,5f,10f,3f,4f,36f,false,0f,0xe8e4dc,0xf0eee8,0.78f,2f)},
      {AnimalSpecies.Wolf,Carn("늑대",null,12f,1.8f,3.6f,9f,6f,0f,3f,3f,4f,6f,2f,3f,30f,5f,8f,1.2f,3f,0.5f,0x7a7e88,0xa8acb4,0.62f,2f)},
      {AnimalSpecies.Cat,Carn("고양이",null,8f,1.25f,3f,7f,3f,3.5f,2f,3f,5f,6f,2f,2f,28f,2f,5f,1f,8f,0.92f,0x2a2a2e,0x4a4a50,0.5f,1f)},
      {AnimalSpecies.Deer,Herb("사슴","새끼사슴",12,1f,3.6f,10f,2.2f,8f,2.4f,4f,6f,8f,3f,3f,22f,false,0f,0xb07840,0xc99a63,0.7f,2f)},
      {AnimalSpecies.Boar,Herb("멧돼지","새끼멧돼지",24,0.9f,2.9f,7f,1.6f,4.5f,2.8f,3f,5f,9f,3f,4f,26f,false,0f,0x5a4a3c,0x7a6450,0.72f,3f)},
      {AnimalSpecies.Fox,Carn("여우",null,9f,1.5f,3.4f,9f,3.5f,4f,2.2f,3f,4f,6f,2f,2f,20f,4f,7f,1.1f,4f,0.55f,0xd06a2a,0xe08a4a,0.5f,1f)},
      {AnimalSpecies.Bear,Carn("곰","새끼곰",60f,1.4f,3.2f,11f,5f,0f,4f,2f,2f,12f,4f,5f,40f,14f,9f,1.5f,5f,0.5f,0x4a3626,0x6a5240,0.95f,4f)},
      {AnimalSpecies.Tiger,Carn("호랑이","새끼호랑이",70f,1.5f,4f,13f,5f,0f,5f,1f,2f,14f,4f,5f,40f,16f,11f,1.6f,4.5f,0.45f,0xd9761f,0xe89a4a,0.9f,4f)},
      {AnimalSpecies.Lion,Carn("사자","새끼사자",62f,1.45f,4.2f,14f,5f,0f,5f,3f,4f,12f,4f,5f,38f,14f,12f,1.6f,4.5f,0.45f,0xc89a5a,0xd8b078,0.92f,4f)},
    };
    /// <summary>
    /// Starts at 1 and is never reset, so no animal built here gets the id 0 that MakeAnimal stores
    /// in PreyId.
    /// </summary>
    static int _nextAnimalId=1;
    /// <summary>
    /// Non-adults start at ceil(40% of MaxHp), so a Chicken chick gets 2 of 5. Lifespan is drawn
    /// between 0.8 and 1.2 times the species value, so a Cow gets 28.8 to 43.2 days. Non-adults
    /// live out that full span from dayFloat, but an adult gets only 50 to 100% of it. Coat is id
    /// mod 6, so successive animals cycle through six coats. BreedCd falls between 20 and 60.
    /// Carnivores start with Hunger between 0.2 and 0.8, and herbivores start at 0. DueDay is set
    /// only for eggs and AdultDay only for babies.
    /// </summary>
    public static Animal MakeAnimal(ref Mulberry32 rng,AnimalSpecies species,float x,float y,string chunkKey,AnimalStage stage=AnimalStage.Adult,AnimalSex? sex=null,float dayFloat=0){var def=ANIMAL_DEFS[species];var s=sex??(rng.NextDouble()<0.5?AnimalSex.Male:AnimalSex.Female);float hp=stage==AnimalStage.Adult?def.MaxHp:(float)Math.Ceiling(def.MaxHp*0.4);float life=def.Lifespan*(0.8f+(float)rng.NextDouble()*0.4f);float dieDay=dayFloat+(stage==AnimalStage.Adult?life*(0.5f+(float)rng.NextDouble()*0.5f):life);int id=_nextAnimalId++;return new Animal{Id=id,Species=species,Sex=s,Stage=stage,State=AnimalState.Wander,Coat=Math.Abs(id)%6,Hp=hp,MaxHp=hp,X=x,Y=y,Px=x,Py=y,HomeX=x,HomeY=y,Tx=x,Ty=y,StateT=0,BreedCd=20f+(float)rng.NextDouble()*40f,DueDay=stage==AnimalStage.Egg?(dayFloat+def.HatchDays):0,AdultDay=stage==AnimalStage.Baby?dayFloat+def.Growth:0,DieDay=dieDay,Hunger=def.Diet==AnimalDiet.Carnivore?0.2f+(float)rng.NextDouble()*0.6f:0,PreyId=0,AtkCd=0,Tamed=false,CourtT=0,MateId=-1,Facing=(float)rng.NextDouble()*(float)(Math.PI*2),ChunkKey=chunkKey,R=def.Size*(stage==AnimalStage.Baby?0.42f:0.6f)};}
  }
  public sealed class Animal:Mover
  {
    public int Id,TickStamp,PreyId,Coat,MateId;
    public AnimalSpecies Species;
    public AnimalSex Sex;
    public AnimalStage Stage;
    public AnimalState State;
    /// <summary>
    /// MaxHp is per animal; MakeAnimal gives it the same reduced value as Hp for non-adults.
    /// </summary>
    public float Hp,MaxHp,HomeX,HomeY,Tx,Ty,StateT,BreedCd,DueDay,AdultDay,DieDay,Hunger,SeekY,SeekCd,Thirst,WaterY,AtkCd,CourtT,Facing,HitFlash,BurnT,Frozen;
    public bool Grazing,Pregnant,Drinking,Tamed,Pet,Returning;
    /// <summary>
    /// These start as NaN, not 0, and every comparison with NaN is false, so checks on them need
    /// float.IsNaN.
    /// </summary>
    public float SeekX=float.NaN,WaterX=float.NaN;
    /// <summary>
    /// MakeAnimal leaves these nullable fields null.
    /// </summary>
    public float? PetHunger,Happy,PetBubbleCd;
    public int? SireCoat,MarbleCoat;
    public float? MarbleMix;
    public string ChunkKey;
  }
}
