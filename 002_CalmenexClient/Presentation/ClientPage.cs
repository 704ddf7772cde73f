/*
 * Declares the top-level client pages and the user-facing sound modes (original, waiting or
 * enhanced). It also declares the targets the sound guide points at and the account banner kinds,
 * where `None` means no banner is shown.
 */
using System.Buffers.Binary;
using Calmenex.Engine;
using Calmenex.Beta;
using Calmenex.Installation;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calmenex.Presentation;

public enum ClientPage { Sound, Account, Settings, Tutorial, Login }

/// <summary>UI 对音频状态的投影：只表达用户可理解的结果。</summary>
public enum SoundMode { Original, Waiting, Enhanced }

/// <summary>引导对象：耳机 / 音效总开关。</summary>
public enum SoundGuideTarget { Headphones, Master }

/// <summary>账号页横幅类型。</summary>
public enum AccountBannerKind { None, Expired, OtherComputer, Offline, UpdateRequired, TrialEnding }
