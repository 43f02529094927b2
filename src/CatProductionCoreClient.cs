using System;
using UnityEngine;

[Serializable] public class CatProductionCoreEnvelope { public string sessionId; public string scenario; public string error; public int generation; public bool requiresSynchronization; public CatFrame frame; }
