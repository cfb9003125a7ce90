/*
 * Builds characters from a shared catalogue of assets. Init fills static lookups keyed by SaveID
 * from Resources, and CreateCharacter resolves a CharacterData's IDs through them, so Init must
 * run first; the first SpawnCharacter runs it. SpawnCharacter keeps one editing instance named
 * "Base_Human" and dresses it in default parts. FinalizeCharacter and CreateCharacter both bake a
 * character into one skinned mesh. They combine the visible part meshes, rebuild bind poses, blend
 * shapes and remapped bone weights, then split the mesh into clothes, skin and hair submeshes on
 * the prefab's final renderer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Beldato.PolyActors
{
    public class CharacterManager
    {
        /// <summary>
        /// These catalogue lookups are keyed by each asset's SaveID. They are static, so every
        /// instance shares them and they outlive Instance; they stay empty until Init runs.
        /// </summary>
        public static Dictionary<ulong, ModularPart> ModularPartLookup = new Dictionary<ulong, ModularPart>();
        public static Dictionary<ulong, EquippableItem> ItemLookup = new Dictionary<ulong, EquippableItem>();
        public static Dictionary<ulong, PartCategory> PartCategoryLookup = new Dictionary<ulong, PartCategory>();
        public static Dictionary<ulong, ItemCategory> ItemCategoryLookup = new Dictionary<ulong, ItemCategory>();
        public static Dictionary<ulong, CharacterMaterial> MaterialLookup = new Dictionary<ulong, CharacterMaterial>();

        /// <summary>
        /// Singleton created lazily by SpawnCharacter; no other code here assigns it.
        /// </summary>
        public static CharacterManager Instance { get; private set; }
        /// <summary>
        /// True only between a successful spawn and FinalizeCharacter or CleanPreviewCharacter,
        /// which both clear EditingCharacter. A failed prefab load in CreateOrReplaceCharacter also
        /// leaves it false.
        /// </summary>
        public static bool IsReady => Instance != null && Instance.EditingCharacter != null;
        public GameObject EditingCharacter { get; private set; }
        public ModularCharacter ModularCharacter { get; private set; }

        /// <summary>
        /// Init runs only when the singleton is first created, so assets added later need an
        /// explicit Init call. Every call replaces the editing character.
        /// </summary>
        public static void SpawnCharacter()
        {
            if (Instance == null)
            {
                Instance = new CharacterManager();
                Init();
            }
            
            Instance.CreateOrReplaceCharacter();
        }
        //重新获取数据
        public static void Init()
        {
            // Clearing first makes Init a full reload, so calling it again does not trip the
            // duplicate checks on IDs loaded by an earlier call.
            ItemCategoryLookup.Clear();
            PartCategoryLookup.Clear();
            ModularPartLookup.Clear();
            ItemLookup.Clear();
            MaterialLookup.Clear();
            // Each load below keeps the first asset seen for a SaveID, in the order
            // Resources.LoadAll returns them, and logs the rest.
            CharacterMaterial[] materials=Resources.LoadAll<CharacterMaterial>("Materials/");
            foreach (CharacterMaterial mat in materials)
            {
                // A duplicate SaveID is logged here and skipped, so the first asset with that ID
                // is kept.
                if (MaterialLookup.ContainsKey(mat.SaveID))
                {
                    Debug.LogError($"CharacterMaterial SaveID {mat.SaveID} alredy exist. You can change ID by selecting Set Random ID in contex menu (three dots at top right corner).");
                    continue;
                }

                MaterialLookup.Add(mat.SaveID, mat);
            }
            var partCategories = Resources.LoadAll<PartCategory>("Categories/");
            foreach (PartCategory category in partCategories)
            {
                // A duplicate category is skipped before its parts are read, so none of its parts
                // enter ModularPartLookup through it.
                if (PartCategoryLookup.ContainsKey(category.SaveID))
                {
                    Debug.LogError($"Part Category SaveID {category.SaveID} alredy exist. You can change ID by selecting Set Random ID in contex menu (three dots at top right corner).");
                    continue;
                }
                PartCategoryLookup.Add(category.SaveID, category);
                // Parts are reached only through a loaded category. A part listed in two
                // categories is added once, and the second listing is logged.
                foreach (ModularPart part in category.Parts)
                {
                    if (ModularPartLookup.ContainsKey(part.SaveID))
                    {
                        Debug.LogError($"Modular Part SaveID {part.SaveID} alredy exist. You can change ID by selecting Set Random ID in contex menu (three dots at top right corner).");
                        continue;
                    }

                    ModularPartLookup.Add(part.SaveID, part);
                }
            }
            
            // This reads the same folder as the part categories; LoadAll filters by type, so only
            // ItemCategory assets come back here.
            var itemCategories = Resources.LoadAll<ItemCategory>("Categories/");
            foreach (ItemCategory category in itemCategories)
            {
                if (ItemCategoryLookup.ContainsKey(category.SaveID))
                {
                    Debug.LogError($"Item Category SaveID {category.SaveID} alredy exist. You can change ID by selecting Set Random ID in contex menu (three dots at top right corner).");
                    continue;
                }
                ItemCategoryLookup.Add(category.SaveID, category);
                foreach (EquippableItem item in category.Items)
                {
                    if (ItemLookup.ContainsKey(item.SaveID))
                    {
                        Debug.LogError($"Item SaveID {item.SaveID} alredy exist. You can change ID by selecting Set Random ID in contex menu (three dots at top right corner).");
                        continue;
                    }
                    ItemLookup.Add(item.SaveID, item);
                }
            }
        }
        
        public CharacterData TryGetCurrentData()
        {
            // Unity's overloaded bool check treats a destroyed component as missing, so this also
            // returns null once the editing character has been destroyed.
            if (!ModularCharacter)
            {
                return null;
            }
            return ModularCharacter.GetCharacterData();
        }

        private void CreateOrReplaceCharacter()
        {
            // GameObject.Find matches active objects by name only, so this removes one earlier
            // editing character, or any other active object named Base_Human.
            var go = GameObject.Find("Base_Human");
            if (go != null)
            {
                GameObject.DestroyImmediate(go);
            }

            GameObject character = null;
            // The base prefab is read from the References asset on each call rather than cached.
            var characterReferences = Resources.Load<CharacterReferences>("References");
            if (characterReferences)
            {
                character = characterReferences.BasePrefab;
            }
            if (character == null)
            {
                Debug.LogError("CharacterManager: Could not load Base_Human prefab");
                return;
            }
            EditingCharacter = GameObject.Instantiate(character);
            // The Find above depends on this fixed name for the next replacement.
            EditingCharacter.name = "Base_Human";
            ModularCharacter = EditingCharacter.GetComponent<ModularCharacter>();
            // The default shape goes on before the default parts. Categories without a DefaultPart
            // are left as the prefab has them.
            ModularCharacter.ApplyDefaultShape();
            // Categories are reloaded here rather than read from PartCategoryLookup, so a category
            // that Init skipped as a duplicate still gets its default part.
            var categories = Resources.LoadAll<PartCategory>("Categories/");
            foreach (PartCategory category in categories)
            {
                if (category.DefaultPart)
                {
                    ModularCharacter.ReplaceOutfit(category, category.DefaultPart, true);
                }
            }
        }

        /// <summary>
        /// Builds a standalone final character from saved data without touching EditingCharacter. A
        /// temporary Base_Human instance is dressed from the lookups, baked into one mesh and
        /// destroyed, and only its FinalCharacter object is returned. Returns null if the
        /// References asset or its BasePrefab is missing. IDs not found in the lookups are skipped
        /// silently, so Init must have run.
        /// </summary>
        public GameObject CreateCharacter(CharacterData characterData)
        {
            GameObject character = null;
            var characterReferences = Resources.Load<CharacterReferences>("References");
            if (characterReferences)
            {
                character = characterReferences.BasePrefab;
            }
            if (character == null)
            {
                Debug.LogError("CharacterManager: Could not find CharacterReferences");
                return null;
            }
            var finalCharacter = GameObject.Instantiate(character);
            finalCharacter.name = "Base_Human";
            var modularCharacter = finalCharacter.GetComponent<ModularCharacter>();
            // The body is applied first and only if its ID is known; otherwise the prefab's body
            // stays.
            if (ModularPartLookup.TryGetValue(characterData.Body, out ModularPart body))
            {
                modularCharacter.ChangeBody(body);
            }
            

            

            foreach (CharacterData.Data data in characterData.CharacterParts)
            {
                // A part is applied only when both its part ID and its category ID resolve.
                if (ModularPartLookup.TryGetValue(data.Item, out ModularPart item) && PartCategoryLookup.TryGetValue(data.Category, out PartCategory cat))
                {
                    modularCharacter.ReplaceOutfit(cat, item);
                }
            }
            // Layer resolution runs after all parts are on and before any items are equipped.
            modularCharacter.ResolveLayers();
            foreach (CharacterData.Data data in characterData.CharacterItems)
            {
                if (ItemLookup.TryGetValue(data.Item, out EquippableItem item) && ItemCategoryLookup.TryGetValue(data.Category, out ItemCategory cat))
                {
                    modularCharacter.EquipItem(cat, item);
                }
            }
            
            
            modularCharacter.ApplyBlendshapes(characterData.Gender, characterData.Weight, characterData.Shape);
            
            // Putting the character at the origin with no rotation means the localToWorldMatrix of
            // each renderer places the combined vertices in the character's own space, wherever
            // the prefab spawned.
            finalCharacter.transform.SetPositionAndRotation(Vector3.zero, Quaternion.Euler(0, 0, 0));
            modularCharacter.SaveGrip();
            
            // Combine
            List<MeshPart> meshParts = new List<MeshPart>();
            // The false argument skips MeshParts that are inactive in the hierarchy. The sort sets
            // vertex and index order in the combined mesh, and the submesh ranges set later assume
            // it puts clothes first, then skin, then hair.
            finalCharacter.GetComponentsInChildren(false, meshParts);
            meshParts.Sort();
            int skinTriCount = 0;
            int hairTriCount = 0;
            int clothTriCount = 0;
            List<CombineInstance> instructions = new List<CombineInstance>();
            
            // FinalizeBones runs before the combine; BoneLookup and BoneIndexLookup are read only
            // after it.
            modularCharacter.FinalizeBones();
            foreach (MeshPart meshPart in meshParts)
            {
                foreach (ModelPart modelPart in meshPart.Parts)
                {
                    var smr = modelPart.MeshRenderer;
                    // All three passes over meshParts use this same activeSelf test. The vertex
                    // offsets in the blend shape and bone weight passes line up with the combined
                    // mesh only if each pass visits the same renderers in the same order.
                    if (smr.gameObject.activeSelf)
                    {
                        var cur = meshPart.Type;
                        switch (cur)
                        {
                            case MaterialType.Skin:
                                // Only submesh 0 of each part is counted, which matches
                                // CombineInstance's default subMeshIndex of 0, so only that
                                // submesh is combined. These are index counts, the unit
                                // SubMeshDescriptor takes.
                                skinTriCount += (int)smr.sharedMesh.GetIndexCount(0);
                                break;
                            case MaterialType.Hair:
                                hairTriCount += (int)smr.sharedMesh.GetIndexCount(0);
                                break;
                            case MaterialType.Clothes:
                                clothTriCount += (int)smr.sharedMesh.GetIndexCount(0);
                                break;
                        }
                        // Baking snapshots the renderer's current skinned pose into a new mesh.
                        // Parts without BakeMesh contribute their shared mesh as stored.
                        if (meshPart.BakeMesh)
                        {
                            var mesh = new Mesh();
                            smr.BakeMesh(mesh);

                            instructions.Add(new CombineInstance
                            {
                                mesh = mesh,
                                transform = smr.transform.localToWorldMatrix
                            });
                        }
                        else
                        {
                            instructions.Add(new CombineInstance
                            {
                                mesh = smr.sharedMesh,
                                transform = smr.transform.localToWorldMatrix
                            });
                        }
                    }
                }
            }

            var finalMesh = new Mesh
            {
                name = "ModularCharacter_Mesh"
            };
            // With mergeSubMeshes true, every part's indices go into one buffer in instruction
            // order, and the three submesh ranges below slice that buffer. useMatrices applies
            // each localToWorldMatrix, and no lightmap data is kept.
            finalMesh.CombineMeshes(instructions.ToArray(), true, true, false);
            finalMesh.MarkModified();
            
            // Set the bindposes
            int boneCount = modularCharacter.BoneLookup.Count;
            Matrix4x4[] bindPoses = new Matrix4x4[boneCount];
            Transform[] finalBones = new Transform[boneCount];
            // Set the weights
            BoneWeight[] newBonesWeights = new BoneWeight[finalMesh.vertexCount];

            // Each bone lands at its BoneIndex, so indices must be unique and within 0 to
            // BoneLookup.Count - 1. A gap would leave a null Transform and an all-zero matrix in
            // that slot.
            foreach (ModularCharacter.BoneReference boneRef in modularCharacter.BoneLookup.Values)
            {
                finalBones[boneRef.BoneIndex] = boneRef.BoneTransform;
                bindPoses[boneRef.BoneIndex] = boneRef.BindPose;
            }

            finalMesh.bindposes = bindPoses;
            // Blendshapes
            int lastBlendIndex = 0;

            // Weights are copied in the dictionary's enumeration order. The frames are added below
            // in that same order, which the later SetBlendShapeWeight(i, ...) loop relies on.
            float[] blendShapeValues = new float[modularCharacter.BlendShapesValues.Count];
            modularCharacter.BlendShapesValues.Values.CopyTo(blendShapeValues, lastBlendIndex);
            
            Dictionary<string, Vector3[]> blendShapespositions = new Dictionary<string, Vector3[]>();
            foreach (var key in modularCharacter.BlendShapesValues.Keys)
            {
                // Each shape gets one delta array spanning the whole combined mesh; parts that
                // lack that shape keep zero deltas in their range.
                blendShapespositions.Add(key, new Vector3[finalMesh.vertices.Length]);
            }
            
            int lastBlendPosition = 0;
            foreach (MeshPart meshPart in meshParts)
            {
                foreach (ModelPart modelPart in meshPart.Parts)
                {
                    var smr = modelPart.MeshRenderer;
                    if (smr.gameObject.activeSelf)
                    {
                        Vector3[] verts = new Vector3[smr.sharedMesh.vertices.Length];
                        Vector3[] normals = null;
                        Vector3[] tangents = null;
                        foreach (var name in modularCharacter.BlendShapesValues.Keys)
                        {
                            // GetBlendShapeIndex returns -1 when the part lacks the shape, so that
                            // part contributes nothing for it.
                            var index = smr.sharedMesh.GetBlendShapeIndex(name);
                            if (index >= 0 && index < modularCharacter.BlendShapesValues.Count)
                            {
                                smr.sharedMesh.GetBlendShapeFrameVertices(index, 0, verts, normals, tangents);
                                // Deltas are written starting at this part's first vertex in the
                                // combined mesh. Example: visible parts of 400 and 250 vertices
                                // write at offsets 0 and 400.
                                verts.CopyTo(blendShapespositions[name], lastBlendPosition);
                            }
                        }

                        // The offset advances for every visible part, whether or not it had any
                        // shape, so it keeps tracking vertex order in the combined mesh.
                        lastBlendPosition += verts.Length;
                    }
                }
            }
            
            foreach (var kvp in modularCharacter.BlendShapesValues)
            {
                // Each shape gets a single frame at weight 100 with vertex deltas only; normals
                // and tangents are not deformed.
                finalMesh.AddBlendShapeFrame(kvp.Key, 100, blendShapespositions[kvp.Key], null, null);
            }

            // Scary nested loop oh no
            foreach (MeshPart meshPart in meshParts)
            {
                foreach (ModelPart modelPart in meshPart.Parts)
                {
                    var smr = modelPart.MeshRenderer;
                    if (smr.gameObject.activeSelf)
                    {
                        BoneWeight[] originalWeights = smr.sharedMesh.boneWeights;
                        // For each of the mesh parts this updates the bone index to match the newly combined mesh
                        var remapping = modularCharacter.BoneIndexLookup[smr];
                        for (int i = 0; i < smr.sharedMesh.vertexCount; i++)
                        {
                            
                           
                            // Original weights index the part's own bone list, and remapping
                            // converts each of the four indices into the combined bone array while
                            // the weights stay unchanged. Example: if local bone 2 maps to an
                            // entry whose BoneIndex is 17, boneIndex0 of 2 becomes 17.
                            BoneWeight currWeight = originalWeights[i];
                            currWeight.boneIndex0 = remapping[currWeight.boneIndex0].BoneIndex;
                            currWeight.boneIndex1 = remapping[currWeight.boneIndex1].BoneIndex;
                            currWeight.boneIndex2 = remapping[currWeight.boneIndex2].BoneIndex;
                            currWeight.boneIndex3 = remapping[currWeight.boneIndex3].BoneIndex;
                            // lastBlendIndex was left at 0 by the value copy above and now serves
                            // as this part's vertex offset.
                            newBonesWeights[lastBlendIndex + i] = currWeight;
                        }

                        lastBlendIndex += smr.sharedMesh.vertexCount;
                    }
                }
            }

            finalMesh.boneWeights = newBonesWeights;
            // Submeshes are laid out as clothes -> skin -> hair
            // We need to connect each submesh to the correct triangles to set their materials correctly after
            finalMesh.subMeshCount = 3;
            // The ranges are in indices. Example: with 300 clothes, 600 skin and 150 hair indices,
            // the submeshes cover 0-299, 300-899 and 900-1049.
            finalMesh.SetSubMesh(0, new UnityEngine.Rendering.SubMeshDescriptor(0, clothTriCount));
            finalMesh.SetSubMesh(1, new UnityEngine.Rendering.SubMeshDescriptor(clothTriCount, skinTriCount));
            finalMesh.SetSubMesh(2, new UnityEngine.Rendering.SubMeshDescriptor(clothTriCount + skinTriCount, hairTriCount));

            finalMesh.RecalculateBounds();

            modularCharacter.FinalSMR.gameObject.SetActive(true);

            modularCharacter.FinalSMR.sharedMesh = finalMesh;
            modularCharacter.FinalSMR.bones = finalBones;
            var b = finalMesh.bounds;
            // SkinnedMeshRenderer.localBounds are relative to the root bone, so the centre is
            // lowered by the root bone's local height; x and z stay as they are.
            b.center = new Vector3(b.center.x, b.center.y - modularCharacter.RootBone.transform.localPosition.y, b.center.z);
            modularCharacter.FinalSMR.localBounds = b;

            // Weights are set by index, relying on the frame order noted above.
            for (int i = 0; i < blendShapeValues.Length; i++)
            {
                modularCharacter.FinalSMR.SetBlendShapeWeight(i, blendShapeValues[i]);
            }

            // Freezes the current socket poses into the serialized list and ends preview mode on
            // the final script.
            modularCharacter.FinalScript.SaveSockets();
            

            // Generate materials
            List<Material> finalMaterials = new List<Material>();
            // Slots 0 to 2 follow the submesh order of clothes, base and hair, so the final
            // renderer must already have at least three material slots. An unknown material ID
            // keeps that slot's prefab material.
            modularCharacter.FinalSMR.GetSharedMaterials(finalMaterials);

            if (MaterialLookup.TryGetValue(characterData.ClothesMaterial, out CharacterMaterial clothesMat))
            {
                finalMaterials[0] = clothesMat.Material;
            }
            if (MaterialLookup.TryGetValue(characterData.BaseMaterial, out CharacterMaterial baseMat))
            {
                finalMaterials[1] = baseMat.Material;
            }
            if (MaterialLookup.TryGetValue(characterData.HairMaterial, out CharacterMaterial hairMat))
            {
                finalMaterials[2] = hairMat.Material;
            }

            modularCharacter.FinalSMR.SetSharedMaterials(finalMaterials);
            
            // FinalCharacter is unparented before the temporary instance is destroyed. Rebind
            // makes its Animator re-resolve its bindings after the rebuild.
            var final = modularCharacter.FinalCharacter;
            final.transform.SetParent(null);

            modularCharacter.FinalScript.FinalAnimator.Rebind();
            GameObject.DestroyImmediate(finalCharacter, false);

            return final;
        }

        /// <summary>
        /// Bakes the editing character from its live state rather than from CharacterData, the same
        /// way CreateCharacter bakes its temporary one. Logs and returns if nothing is being
        /// edited. At the end the editing character is destroyed and EditingCharacter cleared, so
        /// IsReady turns false and a new SpawnCharacter is needed.
        /// </summary>
        public void FinalizeCharacter(string charName, bool save)
        {
            if (EditingCharacter == null)
            {
                Debug.LogError("FinalizeCharacter: No character loaded.");
                return;
            }
            // As in CreateCharacter, placing the character at the origin keeps the combined
            // vertices in character space.
            EditingCharacter.transform.SetPositionAndRotation(Vector3.zero, Quaternion.Euler(0, 0, 0));
            ModularCharacter.SaveGrip();
            // Combine

            List<MeshPart> meshParts = new List<MeshPart>();
            EditingCharacter.GetComponentsInChildren(false, meshParts);
            meshParts.Sort();
            int skinTriCount = 0;
            int hairTriCount = 0;
            int clothTriCount = 0;
            List<CombineInstance> instructions = new List<CombineInstance>();

            ModularCharacter.FinalizeBones();
            foreach (MeshPart meshPart in meshParts)
            {
                foreach (ModelPart modelPart in meshPart.Parts)
                {
                    var smr = modelPart.MeshRenderer;
                    if (smr.gameObject.activeSelf)
                    {
                        var cur = meshPart.Type;
                        switch (cur)
                        {
                            case MaterialType.Skin:
                                skinTriCount += (int)smr.sharedMesh.GetIndexCount(0);
                                break;
                            case MaterialType.Hair:
                                hairTriCount += (int)smr.sharedMesh.GetIndexCount(0);
                                break;
                            case MaterialType.Clothes:
                                clothTriCount += (int)smr.sharedMesh.GetIndexCount(0);
                                break;
                        }
                        if (meshPart.BakeMesh)
                        {
                            var mesh = new Mesh();
                            smr.BakeMesh(mesh);

                            instructions.Add(new CombineInstance
                            {
                                mesh = mesh,
                                transform = smr.transform.localToWorldMatrix
                            });
                        }
                        else
                        {
                            instructions.Add(new CombineInstance
                            {
                                mesh = smr.sharedMesh,
                                transform = smr.transform.localToWorldMatrix
                            });
                        }
                    }
                }
            }

            var finalMesh = new Mesh
            {
                name = "ModularCharacter_Mesh"
            };
            finalMesh.CombineMeshes(instructions.ToArray(), true, true, false);
            finalMesh.MarkModified();

            // Set the bindposes
            int boneCount = ModularCharacter.BoneLookup.Count;
            Matrix4x4[] bindPoses = new Matrix4x4[boneCount];
            Transform[] finalBones = new Transform[boneCount];
            // Set the weights
            BoneWeight[] newBonesWeights = new BoneWeight[finalMesh.vertexCount];

            foreach (ModularCharacter.BoneReference boneRef in ModularCharacter.BoneLookup.Values)
            {
                finalBones[boneRef.BoneIndex] = boneRef.BoneTransform;
                bindPoses[boneRef.BoneIndex] = boneRef.BindPose;
            }

            finalMesh.bindposes = bindPoses;
            // Blendshapes
            int lastBlendIndex = 0;

            float[] blendShapeValues = new float[ModularCharacter.BlendShapesValues.Count];
            ModularCharacter.BlendShapesValues.Values.CopyTo(blendShapeValues, lastBlendIndex);

            Dictionary<string, Vector3[]> blendShapespositions = new Dictionary<string, Vector3[]>();
            foreach (var key in ModularCharacter.BlendShapesValues.Keys)
            {
                blendShapespositions.Add(key, new Vector3[finalMesh.vertices.Length]);
            }

            int lastBlendPosition = 0;
            foreach (MeshPart meshPart in meshParts)
            {
                foreach (ModelPart modelPart in meshPart.Parts)
                {
                    var smr = modelPart.MeshRenderer;
                    if (smr.gameObject.activeSelf)
                    {
                        Vector3[] verts = new Vector3[smr.sharedMesh.vertices.Length];
                        Vector3[] normals = null;
                        Vector3[] tangents = null;
                        foreach (var name in ModularCharacter.BlendShapesValues.Keys)
                        {
                            var index = smr.sharedMesh.GetBlendShapeIndex(name);
                            if (index >= 0 && index < ModularCharacter.BlendShapesValues.Count)
                            {
                                smr.sharedMesh.GetBlendShapeFrameVertices(index, 0, verts, normals, tangents);
                                verts.CopyTo(blendShapespositions[name], lastBlendPosition);
                            }
                        }

                        lastBlendPosition += verts.Length;
                    }
                }
            }

            foreach (var kvp in ModularCharacter.BlendShapesValues)
            {
                finalMesh.AddBlendShapeFrame(kvp.Key, 100, blendShapespositions[kvp.Key], null, null);
            }

            // Scary nested loop oh no
            foreach (MeshPart meshPart in meshParts)
            {
                foreach (ModelPart modelPart in meshPart.Parts)
                {
                    var smr = modelPart.MeshRenderer;
                    if (smr.gameObject.activeSelf)
                    {
                        BoneWeight[] originalWeights = smr.sharedMesh.boneWeights;
                        // For each of the mesh parts this updates the bone index to match the newly combined mesh
                        var remapping = ModularCharacter.BoneIndexLookup[smr];
                        for (int i = 0; i < smr.sharedMesh.vertexCount; i++)
                        {
                            BoneWeight currWeight = originalWeights[i];
                            currWeight.boneIndex0 = remapping[currWeight.boneIndex0].BoneIndex;
                            currWeight.boneIndex1 = remapping[currWeight.boneIndex1].BoneIndex;
                            currWeight.boneIndex2 = remapping[currWeight.boneIndex2].BoneIndex;
                            currWeight.boneIndex3 = remapping[currWeight.boneIndex3].BoneIndex;
                            newBonesWeights[lastBlendIndex + i] = currWeight;
                        }

                        lastBlendIndex += smr.sharedMesh.vertexCount;
                    }
                }
            }

            finalMesh.boneWeights = newBonesWeights;
            // Submeshes are laid out as clothes -> skin -> hair
            // We need to connect each submesh to the correct triangles to set their materials correctly after
            finalMesh.subMeshCount = 3;
            finalMesh.SetSubMesh(0, new UnityEngine.Rendering.SubMeshDescriptor(0, clothTriCount));
            finalMesh.SetSubMesh(1, new UnityEngine.Rendering.SubMeshDescriptor(clothTriCount, skinTriCount));
            finalMesh.SetSubMesh(2, new UnityEngine.Rendering.SubMeshDescriptor(clothTriCount + skinTriCount, hairTriCount));

            finalMesh.RecalculateBounds();

            ModularCharacter.FinalSMR.gameObject.SetActive(true);

            ModularCharacter.FinalSMR.sharedMesh = finalMesh;
            ModularCharacter.FinalSMR.bones = finalBones;
            var b = finalMesh.bounds;
            b.center = new Vector3(b.center.x, b.center.y - ModularCharacter.RootBone.transform.localPosition.y, b.center.z);
            ModularCharacter.FinalSMR.localBounds = b;

            for (int i = 0; i < blendShapeValues.Length; i++)
            {
                ModularCharacter.FinalSMR.SetBlendShapeWeight(i, blendShapeValues[i]);
            }
            ModularCharacter.FinalScript.SaveSockets();
            
            // Only the unsaved path renames, detaches, places and rebinds FinalCharacter, and
            // charName is used only there. With save true, it stays where it is in the hierarchy
            // when EditingCharacter is destroyed.
            if (!save)
            {
                ModularCharacter.FinalCharacter.name = charName;
                ModularCharacter.FinalCharacter.transform.SetParent(null);
                // Integer literals select the int overload of Random.Range, so the z position is a
                // whole number.
                ModularCharacter.FinalCharacter.transform.position = new Vector3(0, 0, Random.Range(-2, -10));
                ModularCharacter.FinalCharacter.GetComponent<Animator>().Rebind();
            }
            // DestroyImmediate works in edit mode as well as play mode, unlike Destroy.
            GameObject.DestroyImmediate(EditingCharacter);
            EditingCharacter = null;
        }

        /// <summary>
        /// Discards the editing character without baking it; does nothing when none exists.
        /// </summary>
        public void CleanPreviewCharacter()
        {
            if (EditingCharacter != null)
            {
                GameObject.DestroyImmediate(EditingCharacter);
                EditingCharacter = null;
            }
        }

        /// <summary>
        /// Pairs an equipped ModularPart with its group object and skinned renderers.
        /// </summary>
        class EquippedOutfit
        {
            public GameObject group;
            public ModularPart part;
            public List<SkinnedMeshRenderer> renderers = new List<SkinnedMeshRenderer>();
        }
    }
}
