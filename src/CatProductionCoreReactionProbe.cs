/*
 * Checks the pet reaction layer on a live cat against a separate reference evaluation, one pose at
 * a time. Begin must run first: it loads the contact spec, builds a hidden reference copy of the
 * prefab and subscribes Observe to the client's frames. Run then resets each of four scenarios
 * through the client and pets once per touch until a PetIrritated reaction arrives. It samples the
 * reaction at three clip times, comparing blend shapes, selected local bone TRS and foot anchors
 * with the reference and the pre-touch pose. Failures go into one list, each prefixed with its
 * scenario name, and the JSON report is rewritten after every case or sample; Finish settles the
 * final status.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Object = UnityEngine.Object;
/// <summary>
/// The two reflected FieldInfos read the presenter's private reaction playable and layer mixer
/// without calling into them. The failures list lasts for the whole run, while caseEvents, anchors
/// and beforeBones are cleared at the start of each case. buffers and vertices hold one reusable
/// baked mesh and vertex list per live skin, in the same index order as skins and rawSkins.
/// </summary>
public sealed class CatProductionCoreReactionProbe : MonoBehaviour { readonly FieldInfo reactionField=typeof(CatProductionPresenter).GetField("reaction",BindingFlags.Instance|BindingFlags.NonPublic); readonly FieldInfo mixerField=typeof(CatProductionPresenter).GetField("layerMixer",BindingFlags.Instance|BindingFlags.NonPublic); readonly List<string> failures=new List<string>(); readonly List<string> caseNames=new List<string>(); readonly List<Case> cases=new List<Case>(); readonly List<CatEvent> caseEvents=new List<CatEvent>(); readonly HashSet<string> seenEvents=new HashSet<string>(); readonly Dictionary<string,Vector3[]> anchors=new Dictionary<string,Vector3[]>(); readonly Dictionary<string,Bone> beforeBones=new Dictionary<string,Bone>(); Report report=new Report(); CatProductionCoreClient client; CatProductionGallery gallery; CatProductionValidation.ContactSpec spec; SkinnedMeshRenderer[] skins, rawSkins; Mesh[] buffers; List<Vector3>[] vertices; GameObject rawActor; PlayableGraph rawGraph; AnimationClipPlayable rawClip; string directory, rawClipName="", lastReaction=""; int lastReactionId, lastReactionGeneration, expectedGeneration; bool finished;
[Serializable] sealed class Shape { public string name; public float actual,rawReference,error; }
[Serializable] sealed class Skin { public string path; public int mesh,vertices,nonFiniteVertices; public Vector3 worldMin,worldMax; public Shape[] shapes; }
[Serializable] sealed class Bone { public string path; public Vector3 position,scale,rawPosition,rawScale; public Quaternion rotation,rawRotation; public Vector3 beforePetPosition,beforePetScale; public Quaternion beforePetRotation; public float actualRotationChangeRadians,rawRotationChangeRadians,positionErrorMeters,scaleError,rotationErrorRadians; }
[Serializable] sealed class Foot { public string name; public int mesh; public float maxAnchorDriftMeters,maxFloorPenetrationMeters,footLengthRatio; public Vector3[] actualWorld,beforePetWorld; }
[Serializable] sealed class Sample { public string scenario,pose,overlayClip,bodyClip,goal,phase,animationState,image,smallImage,status; public int generation,eventId,petEventId,frame; public float targetClipSeconds,actualClipSeconds,overshootSeconds,layerWeight,wallSeconds,coreSeconds,maximumShapeWeightError,maximumBonePositionErrorMeters,maximumBoneScaleError,maximumBoneRotationErrorRadians,maximumActualSignalRotationRadians; public string[] actualReactionMaskPaths; public bool sleepWakeObserved; public Skin[] skins; public Bone[] eyeTongueBones,headEarTailBones; public Foot[] feet; public CatEvent[] coreEvents; }
[Serializable] sealed class Case { public string scenario,pose,status; public int generation,touches,irritatedEventId; public string[] failures; public Sample[] samples; }
[Serializable] sealed class Report { public string sourceHash,playerAssemblySha256,method; public string[] originalAddTransformPathReconstructedPaths,cases,failures,not_assessed; public string status="CAPTURED_NOT_ACCEPTED"; public float footDriftToleranceMeters=0.002f,floorToleranceMeters=0.001f,shapeWeightTolerance=0.001f,localPositionToleranceMeters=0.000002f,localScaleTolerance=0.00001f,localRotationToleranceRadians=0.0001f; public Case[] results; }
/// <summary>
/// Scenario names in the order their cases were started.
/// </summary>
public string[] Cases => caseNames.ToArray();
/// <summary>
/// Setup errors are not thrown to the caller; they are recorded as a PET_PROBE_SETUP failure, which
/// makes Run exit at once.
/// </summary>
public void Begin(CatProductionCoreClient core,string output) {
 client=core;gallery=FindFirstObjectByType<CatProductionGallery>();directory=Path.Combine(output,"MixedPetLayers");Directory.CreateDirectory(directory);
 report.method="Real Core commands issued singly after real generation/pose acknowledgement. No direct reaction invocation, live graph seek, extra Core tick or replacement root driver. Irritated sampling waits for actual local clip clocks .20/.45/.70, then reads after actual EndOfFrame. Raw reference is a separate hidden prefab graph at the measured time, used only to compare allowed local channels at full layer weight. Four source foot-tag world anchors established before touching, plus the unchanged continuous live contact probe.";
 report.not_assessed=new[]{"Human warning readability, naturalness and cuteness.","Full triangle collisions, global self intersections and source fidelity.","Whole-clip performance: diagnostic captures deliberately add overhead.","A 192-pixel whole frame is not a native 192-logical-pixel cat."};
 try {
  if(!gallery||!gallery.assets||!client||!client.presenter||!client.presenter.actor)throw new InvalidOperationException("Actual gallery/client/actor required");
  // The contact spec path comes from the -contactSpec command-line argument, and its sourceHash
  // must match the loaded assets' hash, ignoring case.
  spec=JsonUtility.FromJson<CatProductionValidation.ContactSpec>(File.ReadAllText(CatProductionGallery.Argument("-contactSpec","")));
  if(spec==null||spec.feet==null||!string.Equals(spec.sourceHash,gallery.assets.sourceSha256,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Contact sourceHash mismatch");
  // The foot tolerances from the spec replace the report's default drift and floor values, so the
  // checks in Capture use the spec's limits.
  report.sourceHash=gallery.assets.sourceSha256;report.footDriftToleranceMeters=spec.driftToleranceMeters;report.floorToleranceMeters=spec.penetrationToleranceMeters;
  // Records the SHA-256 of the assembly file that holds this class, as lowercase hex with the
  // dashes removed.
  using(var sha=SHA256.Create())using(var s=File.OpenRead(GetType().Assembly.Location))report.playerAssemblySha256=BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant();
  skins=CatProductionAssets.OrderedSkins(client.presenter.actor);buffers=new Mesh[skins.Length];vertices=new List<Vector3>[skins.Length];
  // Each vertex list is pre-sized to the mesh's vertex count so that repeated Bake calls can
  // refill it.
  for(int m=0;m<skins.Length;m++){buffers[m]=new Mesh();vertices[m]=new List<Vector3>(skins[m].sharedMesh.vertexCount);}
  // The reference copy is placed 20 units below the origin, and its renderers are disabled in the
  // next line, so it never shows up in captures.
  rawActor=Instantiate(gallery.assets.prefab);rawActor.name="HiddenPetLocalChannelReference";rawActor.transform.position=Vector3.down*20f;
  rawSkins=CatProductionAssets.OrderedSkins(rawActor);foreach(SkinnedMeshRenderer skin in rawSkins)skin.enabled=false;
  // Capture pairs live and reference skins by index, so the two ordered lists must have the same
  // length.
  if(rawSkins.Length!=skins.Length)throw new InvalidOperationException("Raw/live skin index mapping mismatch");
  // Manual time mode means the reference graph moves only when SampleRawReference calls Evaluate.
  // AlwaysAnimate keeps the hidden Animator updating even though nothing renders it.
  Animator rawAnimator=rawActor.GetComponent<Animator>();rawAnimator.applyRootMotion=false;rawAnimator.cullingMode=AnimatorCullingMode.AlwaysAnimate;rawGraph=PlayableGraph.Create("PetProbeIndependentLocalReference");rawGraph.SetTimeUpdateMode(DirectorUpdateMode.Manual);AnimationPlayableOutput.Create(rawGraph,"ReferenceOnly",rawAnimator);rawGraph.Play();
  // Builds a throwaway AvatarMask covering the whole actor hierarchy, copies its transform paths
  // into the report for comparison with the live reaction mask, then destroys the mask.
  if(reactionField==null||mixerField==null)throw new InvalidOperationException("Read-only reaction access unavailable");AvatarMask originalCoverage=new AvatarMask();originalCoverage.AddTransformPath(client.presenter.actor.transform,true);report.originalAddTransformPathReconstructedPaths=new string[originalCoverage.transformCount];for(int path=0;path<originalCoverage.transformCount;path++)report.originalAddTransformPathReconstructedPaths[path]=originalCoverage.GetTransformPath(path);Destroy(originalCoverage);
  // The subscription comes last, so Observe never runs after a failed setup.
  client.OnFrame+=Observe;
 }catch(Exception exception){Fail("PET_PROBE_SETUP:"+exception.Message);}
}
/// <summary>
/// Once a case has started, frames from any other generation are ignored. Each event is recorded
/// only once, keyed by generation and id (for example "3:17"), and the latest of the five pet
/// reaction types is kept with its id and generation for the touch loop in Run.
/// </summary>
void Observe(CatProductionCoreEnvelope envelope){if(expectedGeneration>0&&envelope.generation!=expectedGeneration)return;foreach(CatEvent e in envelope.frame.events??Array.Empty<CatEvent>()){string key=envelope.generation+":"+e.eventId;if(!seenEvents.Add(key))continue;caseEvents.Add(e);if(e.type=="PetEnjoy"||e.type=="PetNeutral"||e.type=="PetIrritated"||e.type=="PetReject"||e.type=="PetIgnored"){lastReaction=e.type;lastReactionId=e.eventId;lastReactionGeneration=envelope.generation;}}}
public IEnumerator Run(){
 // The three arrays are parallel: index 2 pairs scenario sleep-pet with pose Lie and body clip
 // IdleLie.
 if(failures.Count>0)yield break;string[] names={"pet","pet-sit","sleep-pet","eat-pet"};string[] poses={"Stand","Sit","Lie","Eat"};string[] bodyClips={"IdleStand","IdleSit","IdleLie","EatLoop"};
 for(int index=0;index<names.Length;index++){
  // Clears all per-case state so that events, anchors and bones from the previous pose can't
  // satisfy this case's checks.
  string name=names[index],pose=poses[index];Case item=new Case{scenario=name,pose=pose};cases.Add(item);caseNames.Add(name);caseEvents.Clear();anchors.Clear();beforeBones.Clear();lastReaction="";lastReactionId=0;
  // expectedGeneration is set before ResetCase so that Observe already drops frames from the old
  // generation. The loop that follows waits up to 20 real seconds for a newer generation, a
  // matching scenario, the Interact phase and the pose's body clip.
  int oldGeneration=client.Generation;expectedGeneration=oldGeneration+1;client.ResetCase(name);float deadline=Time.realtimeSinceStartup+20f;
  while(Time.realtimeSinceStartup<deadline&&(!(client.Generation>oldGeneration&&client.scenario==name&&client.Frame!=null&&client.Frame.currentPhase=="Interact")||client.presenter.CurrentClip!=bodyClips[index]))yield return null;
  // A timed-out case is written as FAIL and skipped; the remaining poses still run.
  if(!(client.Generation>oldGeneration&&client.Frame!=null&&client.Frame.currentPhase=="Interact")||client.presenter.CurrentClip!=bodyClips[index]){Fail(name+": actual reset/pose acknowledgement timeout");item.status="FAIL";item.failures=new[]{"POSE_ACK_TIMEOUT"};Write();continue;}
  // After a 0.2 s settle and the end of the frame, the live skins are baked so the foot anchors
  // and pre-touch bones come from the rendered pose.
  item.generation=client.Generation;yield return new WaitForSecondsRealtime(.2f);yield return new WaitForEndOfFrame();Bake();
  foreach(CatProductionValidation.ContactFoot foot in spec.feet)anchors[foot.name]=FootWorld(foot);
  // Keyed by the path relative to the actor root, so Capture can match each bone by that same
  // path.
  foreach(Transform node in client.presenter.actor.GetComponentsInChildren<Transform>())if(InterestingBone(node.name))beforeBones[PathOf(node,client.presenter.actor.transform)]=new Bone{position=node.localPosition,rotation=node.localRotation,scale=node.localScale};
  bool found=false;List<Sample> samples=new List<Sample>();
  // Each touch records the client cursor first and then waits up to 5 s for a reaction in this
  // case's generation whose event id is greater than that cursor. A PetReject or PetIgnored
  // reaction ends the touching with a failure, and at most 14 touches are made.
  for(int touch=0;touch<14&&!found;touch++){int beforeId=client.Cursor;client.Pet();item.touches++;float reactionDeadline=Time.realtimeSinceStartup+5f;while(Time.realtimeSinceStartup<reactionDeadline&&(lastReactionGeneration!=item.generation||lastReactionId<=beforeId))yield return null;if(lastReactionGeneration!=item.generation||lastReactionId<=beforeId){Fail(name+": single pet acknowledgement timeout");break;}if(lastReaction=="PetReject"||lastReaction=="PetIgnored"){Fail(name+": Irritated skipped by Core: "+lastReaction);break;}
   // For each target clip time, the loop waits until the reaction clock reaches it, the reaction
   // becomes unreadable, or 2 s pass, then captures after EndOfFrame. The report is written after
   // every sample, so a partial result survives a later failure.
   if(lastReaction=="PetIrritated"){found=true;item.irritatedEventId=lastReactionId;string expected="PetIrritated"+pose;foreach(float target in new[]{.2f,.45f,.7f}){float sampleDeadline=Time.realtimeSinceStartup+2f;while(Time.realtimeSinceStartup<sampleDeadline&&ReadReaction(out AnimationClipPlayable pending,out float pendingWeight)&&pending.GetTime()<target)yield return null;yield return new WaitForEndOfFrame();Sample sample=Capture(item,expected,target);samples.Add(sample);item.samples=samples.ToArray();Write();}}
   else yield return new WaitForSecondsRealtime(.7f);}
  // A case passes only when no failure carries its scenario prefix and exactly three samples were
  // taken.
  if(!found)Fail(name+": no real Irritated peak found within 14 single touches");item.samples=samples.ToArray();item.failures=CaseFailures(name);item.status=item.failures.Length==0&&samples.Count==3?"TECH_PASS_REACTION_LAYER_CHANNELS_VISUAL_UNVERIFIED":"FAIL";Write();yield return new WaitForSecondsRealtime(.3f);
 }
}
/// <summary>
/// Returns false when the client or presenter is gone or either playable is invalid. The weight is
/// the mixer's input 1, which the sampling treats as the reaction layer.
/// </summary>
bool ReadReaction(out AnimationClipPlayable playable,out float weight){playable=default;weight=0f;if(!client||!client.presenter)return false;playable=(AnimationClipPlayable)reactionField.GetValue(client.presenter);AnimationLayerMixerPlayable mixer=(AnimationLayerMixerPlayable)mixerField.GetValue(client.presenter);if(!playable.IsValid()||!mixer.IsValid())return false;weight=mixer.GetInputWeight(1);return true;}
Sample Capture(Case item,string expected,float target){
 CatProductionPresenter presenter=client.presenter;CatFrame frame=client.Frame;
 // eventId is the client cursor at capture time, while petEventId is the Irritated reaction that
 // started the sampling.
 Sample sample=new Sample{scenario=item.scenario,pose=item.pose,generation=client.Generation,eventId=client.Cursor,petEventId=item.irritatedEventId,targetClipSeconds=target,bodyClip=presenter.CurrentClip,goal=frame.currentGoal,phase=frame.currentPhase,wallSeconds=Time.realtimeSinceStartup,coreSeconds=frame.time,frame=Time.frameCount,animationState=presenter.DebugAnimationState(),coreEvents=caseEvents.ToArray()};
 sample.actualReactionMaskPaths=presenter.DebugReactionMaskPaths();
 if(!ReadReaction(out AnimationClipPlayable reaction,out float layerWeight)){Fail(item.scenario+": reaction unavailable at "+target);sample.status="FAIL";return sample;}
 // Overshoot is the actual clip time minus the target: target 0.45 with clock 0.47 gives 0.02,
 // which lies inside the accepted range of -0.001 to 0.12.
 sample.overlayClip=reaction.GetAnimationClip().name;sample.actualClipSeconds=(float)reaction.GetTime();sample.overshootSeconds=sample.actualClipSeconds-target;sample.layerWeight=layerWeight;
 if(sample.overlayClip!=expected)Fail(item.scenario+": expected "+expected+" but actual "+sample.overlayClip);
 if(sample.overshootSeconds<-.001f||sample.overshootSeconds>.12f)Fail(item.scenario+": actual clock missed "+target+" at "+sample.actualClipSeconds);
 if(layerWeight<.999f)Fail(item.scenario+": peak reaction layer not full override: "+layerWeight);
 sample.sleepWakeObserved=caseEvents.Exists(e=>e.type=="Wake"||e.type=="GoalInterrupted");
 // In the Lie case the goal must stay Sleep and the posture lie, and no Wake or GoalInterrupted
 // event may appear in this case's events.
 if(item.pose=="Lie"&&((frame.currentGoal!="Sleep"||presenter.Posture!="lie")||sample.sleepWakeObserved))Fail(item.scenario+": sleeping posture changed without authorized wake during Irritated capture");
 try{
  // The reference is posed at the measured live clip time, not at the target. Bake refreshes only
  // the live skins, which the vertex and foot checks below read.
  SampleRawReference(reaction.GetAnimationClip(),sample.actualClipSeconds);Bake();
  List<Skin> skinList=new List<Skin>();
  for(int m=0;m<skins.Length;m++){
   SkinnedMeshRenderer live=skins[m];Skin skin=new Skin{mesh=m,path=PathOf(live.transform,presenter.actor.transform),vertices=vertices[m].Count};List<Shape> shapes=new List<Shape>();
   // Error is the absolute weight difference between live and reference: 40.0 against 39.9995
   // gives 0.0005, which is under the 0.001 default tolerance.
   for(int shape=0;shape<live.sharedMesh.blendShapeCount;shape++){float actual=live.GetBlendShapeWeight(shape);float reference=rawSkins[m].GetBlendShapeWeight(shape);float error=Mathf.Abs(actual-reference);shapes.Add(new Shape{name=live.sharedMesh.GetBlendShapeName(shape),actual=actual,rawReference=reference,error=error});sample.maximumShapeWeightError=Mathf.Max(sample.maximumShapeWeightError,error);}
   // Non-finite vertices are counted and left out of the bounds. The first finite vertex seeds the
   // minimum and maximum, so a skin with no finite vertices keeps zero bounds.
   skin.shapes=shapes.ToArray();bool first=true;foreach(Vector3 vertex in vertices[m]){Vector3 world=live.transform.TransformPoint(vertex);if(!Finite(world))skin.nonFiniteVertices++;else if(first){skin.worldMin=skin.worldMax=world;first=false;}else{skin.worldMin=Vector3.Min(skin.worldMin,world);skin.worldMax=Vector3.Max(skin.worldMax,world);}}if(skin.nonFiniteVertices>0)Fail(item.scenario+": non-finite actual skin "+m);skinList.Add(skin);
  }
  sample.skins=skinList.ToArray();
  // Each bone kept by InterestingBone is found on the reference by its relative path; a missing
  // path or a missing pre-touch entry aborts the sample. Quaternion.Angle returns degrees, hence
  // the conversion to radians. Eye and Tongue bones are listed apart, and only the Head, Neck, Ear
  // and Tail bones feed the largest rotation away from the pre-touch pose.
  List<Bone> eyeTongue=new List<Bone>(),signals=new List<Bone>();foreach(Transform node in presenter.actor.GetComponentsInChildren<Transform>()){if(!InterestingBone(node.name))continue;string path=PathOf(node,presenter.actor.transform);Transform rawNode=rawActor.transform.Find(path);if(!rawNode)throw new InvalidOperationException("Missing raw reference path "+path);Bone bone=new Bone{path=path,position=node.localPosition,rotation=node.localRotation,scale=node.localScale,rawPosition=rawNode.localPosition,rawRotation=rawNode.localRotation,rawScale=rawNode.localScale};if(!beforeBones.TryGetValue(path,out Bone before))throw new InvalidOperationException("Missing pre-touch bone reference "+path);bone.beforePetPosition=before.position;bone.beforePetRotation=before.rotation;bone.beforePetScale=before.scale;bone.actualRotationChangeRadians=Quaternion.Angle(bone.rotation,before.rotation)*Mathf.Deg2Rad;bone.rawRotationChangeRadians=Quaternion.Angle(bone.rawRotation,before.rotation)*Mathf.Deg2Rad;bone.positionErrorMeters=Vector3.Distance(bone.position,bone.rawPosition);bone.scaleError=Vector3.Distance(bone.scale,bone.rawScale);bone.rotationErrorRadians=Quaternion.Angle(bone.rotation,bone.rawRotation)*Mathf.Deg2Rad;sample.maximumBonePositionErrorMeters=Mathf.Max(sample.maximumBonePositionErrorMeters,bone.positionErrorMeters);sample.maximumBoneScaleError=Mathf.Max(sample.maximumBoneScaleError,bone.scaleError);sample.maximumBoneRotationErrorRadians=Mathf.Max(sample.maximumBoneRotationErrorRadians,bone.rotationErrorRadians);if(node.name.StartsWith("Eye",StringComparison.Ordinal)||node.name=="Tongue")eyeTongue.Add(bone);else{signals.Add(bone);sample.maximumActualSignalRotationRadians=Mathf.Max(sample.maximumActualSignalRotationRadians,bone.actualRotationChangeRadians);}}
  sample.eyeTongueBones=eyeTongue.ToArray();if(eyeTongue.Count<3)Fail(item.scenario+": Eye/Tongue targets missing");
  // A failure here means fewer than eight Head, Neck, Ear or Tail bones, or no rotation of at
  // least 0.001 rad away from the pre-touch pose.
  sample.headEarTailBones=signals.ToArray();if(signals.Count<8||sample.maximumActualSignalRotationRadians<.001f)Fail(item.scenario+": actual Head/Ear/Tail warning motion missing");
  if(sample.maximumShapeWeightError>report.shapeWeightTolerance)Fail(item.scenario+": mixed shape channel mismatch "+sample.maximumShapeWeightError);
  // Compares the largest live-against-reference local position, scale and rotation differences
  // with the report's tolerances.
  if(sample.maximumBonePositionErrorMeters>report.localPositionToleranceMeters||sample.maximumBoneScaleError>report.localScaleTolerance||sample.maximumBoneRotationErrorRadians>report.localRotationToleranceRadians)Fail(item.scenario+": mixed permitted local bone TRS differs from raw channel");
  List<Foot> feet=new List<Foot>();
  // Drift is the largest distance from an anchor vertex to its pre-touch position. Penetration is
  // how far a vertex lies below world y = 0, so y = -0.0004 counts as 0.0004. The foot length
  // ratio divides drift by foot length: 0.001 over 0.05 gives 0.02.
  foreach(CatProductionValidation.ContactFoot foot in spec.feet){Vector3[] world=FootWorld(foot);Vector3[] before=anchors[foot.name];Foot record=new Foot{name=foot.name,mesh=foot.mesh,actualWorld=world,beforePetWorld=before};for(int i=0;i<world.Length;i++){if(!Finite(world[i])||!Finite(before[i]))throw new InvalidOperationException("Non-finite foot or pre-touch anchor "+foot.name);record.maxAnchorDriftMeters=Mathf.Max(record.maxAnchorDriftMeters,Vector3.Distance(world[i],before[i]));record.maxFloorPenetrationMeters=Mathf.Max(record.maxFloorPenetrationMeters,Mathf.Max(0f,-world[i].y));}record.footLengthRatio=record.maxAnchorDriftMeters/Mathf.Max(.000001f,foot.footLengthMeters);if(record.maxAnchorDriftMeters>report.footDriftToleranceMeters||record.maxFloorPenetrationMeters>report.floorToleranceMeters)Fail(item.scenario+": reaction body support violation "+foot.name);feet.Add(record);}
  // The status counts every failure this scenario has so far, including ones from earlier samples.
  sample.feet=feet.ToArray();sample.status=CaseFailures(item.scenario).Length==0?"TECH_PASS_CHANNEL_AND_SUPPORT_SCOPE":"FAIL";
  // The file stem joins pose, target and frame, for example Lie_Irritated_0.45_frame1234.
  string stem=item.pose+"_Irritated_"+target.ToString("F2",CultureInfo.InvariantCulture)+"_frame"+Time.frameCount;sample.image=Path.Combine(directory,stem+".png");gallery.Capture(sample.image,768);
  // The 192-pixel whole-frame capture is taken only for the middle target, 0.45.
  if(Mathf.Abs(target-.45f)<.001f){sample.smallImage=Path.Combine(directory,stem+"_wholeframe192.png");gallery.Capture(sample.smallImage,192);}
 }catch(Exception captureException){Fail(item.scenario+": actual sampling error "+captureException.Message);sample.status="FAIL";}
 return sample;
}
/// <summary>
/// The clip playable is rebuilt only when the clip name changes. Speed 0 and infinite duration keep
/// the time fixed where SetTime puts it, and Evaluate(0f) applies that pose without advancing time.
/// </summary>
void SampleRawReference(AnimationClip clip,float time){
 if(rawClipName!=clip.name){
  // The old playable is detached from the output before it is destroyed.
  if(rawClip.IsValid()){rawGraph.GetOutput(0).SetSourcePlayable(Playable.Null);rawGraph.DestroyPlayable(rawClip);}
  rawClip=AnimationClipPlayable.Create(rawGraph,clip);rawClip.SetApplyFootIK(false);rawClip.SetApplyPlayableIK(false);rawClip.SetSpeed(0);rawClip.SetDuration(double.PositiveInfinity);rawGraph.GetOutput(0).SetSourcePlayable(rawClip);rawClipName=clip.name;
 }
 rawClip.SetTime(time);rawGraph.Evaluate(0f);
}
/// <summary>
/// Writes the current skinned pose into the reused buffers; FootWorld and the bounds in Capture
/// read these lists, so Bake has to run first.
/// </summary>
void Bake(){for(int m=0;m<skins.Length;m++){skins[m].BakeMesh(buffers[m]);buffers[m].GetVertices(vertices[m]);}}
/// <summary>
/// foot.vertices are indices into the baked vertex list of skin foot.mesh, moved into world space
/// by that skin's transform.
/// </summary>
Vector3[] FootWorld(CatProductionValidation.ContactFoot foot){Vector3[] world=new Vector3[foot.vertices.Length];for(int i=0;i<world.Length;i++)world[i]=skins[foot.mesh].transform.TransformPoint(vertices[foot.mesh][foot.vertices[i]]);return world;}
/// <summary>
/// The root's own name is left out: a bone at Neck/Head under the root gives "Neck/Head", which
/// Transform.Find on the reference root can resolve.
/// </summary>
static string PathOf(Transform node,Transform root){string path=node.name;while(node.parent&&node.parent!=root){node=node.parent;path=node.name+"/"+path;}return path;}
static bool InterestingBone(string name){return name.StartsWith("Eye",StringComparison.Ordinal)||name=="Tongue"||name=="Head"||name=="Neck"||name.StartsWith("Ear_",StringComparison.Ordinal)||name.StartsWith("Tail_",StringComparison.Ordinal);}
static bool Finite(Vector3 v){return !float.IsNaN(v.x)&&!float.IsNaN(v.y)&&!float.IsNaN(v.z)&&!float.IsInfinity(v.x)&&!float.IsInfinity(v.y)&&!float.IsInfinity(v.z);}
/// <summary>
/// Duplicate messages are kept only once, so a repeated check does not add more entries.
/// </summary>
void Fail(string failure){if(!failures.Contains(failure))failures.Add(failure);}
/// <summary>
/// Matches on the name followed by a colon, so "pet:" does not pick up failures that begin with
/// "pet-sit:".
/// </summary>
string[] CaseFailures(string name){return failures.FindAll(f=>f.StartsWith(name+":",StringComparison.Ordinal)).ToArray();}
/// <summary>
/// Rewrites the whole report file each time with the current cases and failures.
/// </summary>
void Write(){report.cases=caseNames.ToArray();report.failures=failures.ToArray();report.results=cases.ToArray();File.WriteAllText(Path.Combine(directory,"mixed-pet-layers.json"),JsonUtility.ToJson(report,true));}
/// <summary>
/// A second call just returns the failures again. The first call unsubscribes, requires four cases
/// with three samples each, then sets the final status and writes the report.
/// </summary>
public string[] Finish(){if(finished)return failures.ToArray();finished=true;if(client)client.OnFrame-=Observe;if(cases.Count!=4)Fail("PET_PROBE_NOT_ALL_FOUR_POSES");foreach(Case item in cases)if(item.samples==null||item.samples.Length!=3)Fail(item.scenario+": no three actual clock samples");report.status=failures.Count==0?"TECH_PASS_MIXED_CHANNELS_SUPPORT_VISUAL_REVIEW_REQUIRED":"FAIL";Write();return failures.ToArray();}
/// <summary>
/// Releases the reference graph, the hidden actor and the bake meshes, and unsubscribes in case
/// Finish was never called.
/// </summary>
void OnDestroy(){if(client)client.OnFrame-=Observe;if(rawGraph.IsValid())rawGraph.Destroy();if(rawActor)Destroy(rawActor);if(buffers!=null)foreach(Mesh mesh in buffers)if(mesh)Destroy(mesh);}
}
