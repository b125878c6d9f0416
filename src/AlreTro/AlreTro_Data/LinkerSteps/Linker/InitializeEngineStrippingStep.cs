/*
 * Seeds the engine-stripping state from the UnityEngine assembly and an optional editor data file,
 * then registers dependencies for the types recorded as used in scenes. Process keeps a fixed
 * order. It first initializes with the assembly, then copies the editor data into the stripping
 * annotations, then walks the recorded scene types. The walk reads TypesInSceneData, which the
 * load step fills. Each qualifying scene type goes to DeferOrRegisterDependency with a callback
 * that tries to register it and, on success, registers its native base hierarchy.
 */
using Mono.Cecil;
using AlreTro.EngineStripping;

namespace AlreTro.Steps
{
	public class InitializeEngineStrippingStep : BaseUnityStep
	{
		readonly AssemblyDefinition _unityEngineAssembly;
		
		public InitializeEngineStrippingStep(AssemblyDefinition unityEngineAssembly)
		{
			_unityEngineAssembly = unityEngineAssembly;
		}

		protected override void Process()
		{
			Context.EngineStripping.Initialize(_unityEngineAssembly);
			
			LoadEditorData(Context);
			
			ProcessTypeInSceneData();
		}

		/// <summary>
		/// Does nothing when no editor data file is set. The force-exclude and force-include lists
		/// may be null and are then skipped. allNativeTypes and typesInScenes are iterated with no
		/// null check, so the loaded data must supply them.
		/// </summary>
		internal static void LoadEditorData(LorvoMex context)
		{
			if (context.EditorDataFile == null)
				return;

			var editorData = EditorDataUtils.Load(context.EditorDataFile);

			var strippingData = context.Annotations.EngineStripping;
			
			if (editorData.forceExcludeModules != null)
			{
				foreach (var module in editorData.forceExcludeModules)
					strippingData.AddForceExcludeModule(module);
			}

			foreach (var nativeType in editorData.allNativeTypes)
				strippingData.AddNativeType(nativeType);

			foreach (var inSceneData in editorData.typesInScenes)
				strippingData.AddTypeInScene(inSceneData);

			if (editorData.forceIncludeModules != null)
			{
				foreach (var module in editorData.forceIncludeModules)
					strippingData.AddForceIncludeModule(module);
			}
		}

		/// <summary>
		/// A native-only or editor type that lies in an engine module takes the native path, and
		/// the continue keeps it out of the managed check. Otherwise, a type with managed type
		/// information in an engine module takes the managed path. A type that matches neither case
		/// registers nothing.
		/// </summary>
		void ProcessTypeInSceneData()
		{
			foreach (var typeInSceneData in Context.Annotations.EngineStripping.TypesInSceneData)
			{
				if (EditorDataUtils.IsNativeOnly(typeInSceneData) || EditorDataUtils.IsEditorType(typeInSceneData))
				{
					if (EditorDataUtils.IsTypeInEngineModule(typeInSceneData))
					{
						Context.Annotations.EngineStripping.DeferOrRegisterDependency(typeInSceneData, () =>
						{
							var isValidDependency = Context.Annotations.EngineStripping.TryRegisterNativeDependency(typeInSceneData);
							if (isValidDependency)
							{
								// These are serialized engine types not in the module they are listed in, we need to register their base hierarchy
								Context.Annotations.EngineStripping.RegisterNativeBaseHierarchyFor(typeInSceneData);
							}
						});
						continue;
					}
				}

				if (EditorDataUtils.HasManagedTypeInformation(typeInSceneData))
				{
					if (EditorDataUtils.IsTypeInEngineModule(typeInSceneData))
					{
						Context.Annotations.EngineStripping.DeferOrRegisterDependency(typeInSceneData, () =>
						{
							var isValidDependency = Context.Annotations.EngineStripping.TryRegisterManagedDependency(typeInSceneData);
							if (isValidDependency)
							{
								// These are serialized engine types not in the module they are listed in, we need to register their base hierarchy
								Context.Annotations.EngineStripping.RegisterNativeBaseHierarchyFor(typeInSceneData);
							}
						});
					}
				}
			}
		}
	}
}
