/*
 * Plays footstep sounds for the player character and the first active companion. It picks a
 * surface profile from the current location id, and per-character timing, volume and pitch from
 * each walker's GameObject name. Awake fills in defaults when the inspector lists are empty,
 * builds a loop and a one-shot audio source for each walker, and loads fallback clips. Each frame
 * Update measures horizontal movement, turns it into speed, bridges short stops with a grace
 * timer, and passes the result to PlayDynamicFootstepAudio. That method either drives a continuous
 * loop or fires single steps on a timer. Blocked input, zero time scale or leaving adventure mode
 * silences all channels and restarts position tracking.
 */
using System.Collections.Generic;
using UnityEngine;

public class FootstepManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; any later instance removes only this component, not its
    /// GameObject.
    /// </summary>
    public static FootstepManager Instance;

    [Header("Профили шагов по локациям")]
    public List<LocationFootstepProfile> locationProfiles = new List<LocationFootstepProfile>();

    [Header("Индивидуальные настройки персонажей")]
    public List<CharacterFootstepConfig> characterConfigs = new List<CharacterFootstepConfig>();

    [Header("Общие настройки")]
    public float minMoveVelocity = 0.15f;
    /// <summary>
    /// Counts down to the companion's next single step. The start value only matters if the
    /// companion is moving on its first measured frame, because any frame standing still resets the
    /// timer to 0.05.
    /// </summary>
    private float compStepTimer = 0.18f; // Фоновая задержка звука шагов спутника после старта

    [System.Serializable]
    public class LocationFootstepProfile
    {
        [Tooltip("Понятное название поверхности")]
        public string surfaceName = "Снег";

        [Tooltip("Точные названия локаций из LocationManager (например: 5, 2, 6, 4)")]
        public List<string> locationIds = new List<string>();

        [Tooltip("Звуки шагов для этой поверхности")]
        public List<AudioClip> stepClips = new List<AudioClip>();

        public string fallbackResourceName = "footsteps_snow";

        [Range(0.1f, 2.0f)]
        public float surfaceVolumeMultiplier = 1.0f;

        [Range(0.7f, 1.3f)]
        public float basePitch = 1.0f;
    }

    [System.Serializable]
    public class CharacterFootstepConfig
    {
        [Tooltip("Имя персонажа или префаба (например: Dmitriy, Dmitriy (1), Misha)")]
        public string characterName = "Dmitriy";

        [Tooltip("Базовый интервал между шагами для этого персонажа (меньше = чаше шаги)")]
        public float customStepInterval = 0.36f;

        [Range(0f, 1f)]
        public float volumeMultiplier = 1.0f;

        [Tooltip("Тональность (pitch) голоса шагов для этого персонажа")]
        public Vector2 pitchRange = new Vector2(0.94f, 1.06f);
    }

    /// <summary>
    /// The hero and the companion each get a separate loop/one-shot pair, so each keeps its own
    /// pitch and volume.
    /// </summary>
    private AudioSource heroLoopSource;
    private AudioSource heroOneShotSource;
    private AudioSource compLoopSource;
    private AudioSource compOneShotSource;

    /// <summary>
    /// Per-walker tracking. The init flag makes the first frame after a change only record the
    /// position, and the last clip index stops the same clip from playing twice in a row.
    /// </summary>
    private Transform trackedHero;
    private Vector3 lastHeroPos;
    private bool heroPosInitialized = false;
    private float heroStepTimer = 0f;
    private float heroMoveGraceTimer = 0f;
    private int lastHeroClipIndex = -1;

    private Transform trackedCompanion;
    private Vector3 lastCompPos;
    private bool compPosInitialized = false;
    private float compMoveGraceTimer = 0f;
    private int lastCompClipIndex = -1;

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(this);
            return;
        }

        // Defaults must exist before PreloadFallbackClips walks locationProfiles.
        SetupDefaultsIfNeeded();
        CreateAudioSources();
        PreloadFallbackClips();
    }

    /// <summary>
    /// Replaces a list only when it is null or empty. A partly filled inspector list is kept, so
    /// unlisted locations fall back to its first profile.
    /// </summary>
    private void SetupDefaultsIfNeeded()
    {
        if (locationProfiles == null || locationProfiles.Count == 0)
        {
            locationProfiles = new List<LocationFootstepProfile>
            {
                new LocationFootstepProfile
                {
                    surfaceName = "Снег",
                    locationIds = new List<string> { "5", "2", "6", "4", "3" },
                    fallbackResourceName = "footsteps_snow",
                    surfaceVolumeMultiplier = 1.0f,
                    basePitch = 1.0f
                },
                new LocationFootstepProfile
                {
                    surfaceName = "Дерево",
                    locationIds = new List<string> { "home", "7" },
                    fallbackResourceName = "footsteps_wood",
                    surfaceVolumeMultiplier = 0.85f,
                    basePitch = 0.92f
                },
                new LocationFootstepProfile
                {
                    surfaceName = "Вода",
                    locationIds = new List<string> { "8", "8_2" },
                    fallbackResourceName = "footsteps_water",
                    surfaceVolumeMultiplier = 0.9f,
                    basePitch = 0.82f
                }
            };
        }

        if (characterConfigs == null || characterConfigs.Count == 0)
        {
            characterConfigs = new List<CharacterFootstepConfig>
            {
                new CharacterFootstepConfig
                {
                    characterName = "Dmitriy",
                    customStepInterval = 0.38f,
                    volumeMultiplier = 0.85f,
                    pitchRange = new Vector2(0.94f, 1.06f)
                },
                new CharacterFootstepConfig
                {
                    characterName = "Dmitriy (1)",
                    customStepInterval = 0.38f,
                    volumeMultiplier = 0.85f,
                    pitchRange = new Vector2(0.94f, 1.06f)
                },
                new CharacterFootstepConfig
                {
                    characterName = "Dmitriy (2)",
                    customStepInterval = 0.38f,
                    volumeMultiplier = 0.85f,
                    pitchRange = new Vector2(0.92f, 1.04f)
                },
                new CharacterFootstepConfig
                {
                    characterName = "Misha",
                    customStepInterval = 0.32f,
                    volumeMultiplier = 0.65f,
                    pitchRange = new Vector2(1.05f, 1.16f)
                }
            };
        }
    }

    /// <summary>
    /// All four sources sit on one child object parented to the manager. playOnAwake is off, so
    /// nothing sounds until Update picks a clip.
    /// </summary>
    private void CreateAudioSources()
    {
        GameObject channels = new GameObject("Footsteps_AudioSources");
        channels.transform.SetParent(transform);

        heroLoopSource = channels.AddComponent<AudioSource>();
        heroLoopSource.loop = true;
        heroLoopSource.playOnAwake = false;

        heroOneShotSource = channels.AddComponent<AudioSource>();
        heroOneShotSource.loop = false;
        heroOneShotSource.playOnAwake = false;

        compLoopSource = channels.AddComponent<AudioSource>();
        compLoopSource.loop = true;
        compLoopSource.playOnAwake = false;

        compOneShotSource = channels.AddComponent<AudioSource>();
        compOneShotSource.loop = false;
        compOneShotSource.playOnAwake = false;
    }

    /// <summary>
    /// Removes null clips from each profile. Only when nothing remains does it add the profile's
    /// fallback resource, or the shared snow clip if that resource is not found. A profile can
    /// still end up empty, and Update then silences that location.
    /// </summary>
    private void PreloadFallbackClips()
    {
        AudioClip sharedSnow = LoadClipByName("footsteps_snow");

        foreach (var profile in locationProfiles)
        {
            if (profile.stepClips == null)
                profile.stepClips = new List<AudioClip>();

            // The single-long-clip check in PlayDynamicFootstepAudio relies on Count, so nulls
            // must not be counted.
            profile.stepClips.RemoveAll(c => c == null);

            if (profile.stepClips.Count == 0 && !string.IsNullOrEmpty(profile.fallbackResourceName))
            {
                AudioClip matchClip = LoadClipByName(profile.fallbackResourceName);
                if (matchClip != null)
                {
                    profile.stepClips.Add(matchClip);
                }
                else if (sharedSnow != null)
                {
                    profile.stepClips.Add(sharedSnow);
                }
            }
        }
    }

    /// <summary>
    /// Tries the paths in order and returns the first hit or null. Example: "footsteps_wood" tries
    /// SFX/footsteps_wood, then Audio/footsteps_wood, then footsteps_wood.
    /// </summary>
    private AudioClip LoadClipByName(string clipName)
    {
        if (string.IsNullOrEmpty(clipName))
            return null;

        AudioClip clip = Resources.Load<AudioClip>("SFX/" + clipName);
        if (clip == null)
        {
            clip = Resources.Load<AudioClip>("Audio/" + clipName);
        }
        if (clip == null)
        {
            clip = Resources.Load<AudioClip>(clipName);
        }

        return clip;
    }

    /// <summary>
    /// Returns null only for an empty name. Otherwise an exact match wins, then the first config in
    /// list order whose name contains, or is contained in, the object name. Example: an object
    /// named "Walker(Clone)" matches a config "Walker" in the second pass.
    /// </summary>
    private CharacterFootstepConfig GetConfigForCharacter(string charName)
    {
        if (string.IsNullOrEmpty(charName)) return null;

        string loweredName = charName.Trim().ToLower();

        // 1. Сначала ищем точное совпадение
        foreach (var config in characterConfigs)
        {
            if (!string.IsNullOrEmpty(config.characterName) &&
                config.characterName.Trim().ToLower() == loweredName)
            {
                return config;
            }
        }

        // 2. Если точного совпадения нет, ищем частичное включение в обе стороны
        foreach (var config in characterConfigs)
        {
            if (!string.IsNullOrEmpty(config.characterName))
            {
                string configName = config.characterName.Trim().ToLower();
                if (loweredName.Contains(configName) || configName.Contains(loweredName))
                {
                    return config;
                }
            }
        }

        // 3. Возвращаем дефолтный конфиг
        return new CharacterFootstepConfig
        {
            characterName = charName,
            customStepInterval = 0.36f,
            volumeMultiplier = 0.85f,
            pitchRange = new Vector2(0.95f, 1.05f)
        };
    }

    void Update()
    {
        // Clearing both init flags makes the first frame after resuming only record positions, so
        // movement during the pause never counts as a step.
        if (PauseManager.IsInputBlocked || Time.timeScale <= 0.001f || WorldManager.Instance == null || !WorldManager.Instance.IsAdventureMode)
        {
            StopAllLoopingSources();
            heroPosInitialized = false;
            compPosInitialized = false;
            return;
        }

        LocationFootstepProfile currentProfile = GetCurrentLocationProfile();
        // With no usable clips every channel stops, but tracking state is kept.
        if (currentProfile == null || currentProfile.stepClips == null || currentProfile.stepClips.Count == 0)
        {
            StopAllLoopingSources();
            return;
        }

        // Read every frame and defaults to 1 when the preference was never saved; it scales every
        // footstep.
        float globalSfxVol = PlayerPrefs.GetFloat("Voice_Volume", 1.0f);

        UpdateHeroFootsteps(currentProfile, globalSfxVol);
        UpdateCompanionFootsteps(currentProfile, globalSfxVol);
    }

    private void UpdateHeroFootsteps(LocationFootstepProfile profile, float globalSfxVol)
    {
        Transform heroTrans = GetActiveHeroTransform();
        if (heroTrans == null)
        {
            StopLoopSource(heroLoopSource);
            heroPosInitialized = false;
            return;
        }

        // When the hero object changes or tracking restarts, this frame only records the position
        // and silences the loop.
        if (trackedHero != heroTrans || !heroPosInitialized)
        {
            trackedHero = heroTrans;
            lastHeroPos = heroTrans.position;
            heroPosInitialized = true;
            StopLoopSource(heroLoopSource);
            return;
        }

        // Only X is measured, so vertical motion alone never produces steps.
        float deltaAbsX = Mathf.Abs(heroTrans.position.x - lastHeroPos.x);
        lastHeroPos = heroTrans.position;

        // A jump of more than 1.2 units in one frame counts as a teleport, so no sound plays. The
        // position is already updated, so the next frame measures normally.
        if (deltaAbsX > 1.2f)
        {
            StopLoopSource(heroLoopSource);
            return;
        }

        // Example: 0.05 units in a 0.02 s frame gives 2.5 units/s, above the default 0.15. The Max
        // guards against dividing by a zero deltaTime.
        float vel = deltaAbsX / Mathf.Max(Time.deltaTime, 0.0001f);
        bool isMoving = vel > minMoveVelocity;

        if (isMoving)
        {
            // A 0.09 s grace window keeps walking true through short stalls. At 60 fps about five
            // still frames pass before it turns false.
            heroMoveGraceTimer = 0.09f;
        }
        else
        {
            heroMoveGraceTimer -= Time.deltaTime;
        }

        bool walking = heroMoveGraceTimer > 0f;

        CharacterFootstepConfig conf = GetConfigForCharacter(heroTrans.name);
        // Example: character 0.85 × surface 0.85 × preference 1.0 = 0.7225.
        float totalVolume = conf.volumeMultiplier * profile.surfaceVolumeMultiplier * globalSfxVol;

        PlayDynamicFootstepAudio(
            walking,
            vel,
            profile,
            conf,
            totalVolume,
            heroLoopSource,
            heroOneShotSource,
            ref heroStepTimer,
            ref lastHeroClipIndex
        );
    }

    /// <summary>
    /// Mirrors the hero logic with its own state. Only the first active companion is tracked, and
    /// switching to another companion restarts tracking.
    /// </summary>
    private void UpdateCompanionFootsteps(LocationFootstepProfile profile, float globalSfxVol)
    {
        Transform compTrans = GetActiveCompanionTransform();
        if (compTrans == null)
        {
            StopLoopSource(compLoopSource);
            compPosInitialized = false;
            return;
        }

        if (trackedCompanion != compTrans || !compPosInitialized)
        {
            trackedCompanion = compTrans;
            lastCompPos = compTrans.position;
            compPosInitialized = true;
            StopLoopSource(compLoopSource);
            return;
        }

        float deltaAbsX = Mathf.Abs(compTrans.position.x - lastCompPos.x);
        lastCompPos = compTrans.position;

        if (deltaAbsX > 1.2f)
        {
            StopLoopSource(compLoopSource);
            return;
        }

        float vel = deltaAbsX / Mathf.Max(Time.deltaTime, 0.0001f);
        bool isMoving = vel > minMoveVelocity;

        if (isMoving)
        {
            compMoveGraceTimer = 0.09f;
        }
        else
        {
            compMoveGraceTimer -= Time.deltaTime;
        }

        bool walking = compMoveGraceTimer > 0f;

        CharacterFootstepConfig conf = GetConfigForCharacter(compTrans.name);
        float totalVolume = conf.volumeMultiplier * profile.surfaceVolumeMultiplier * globalSfxVol;

        PlayDynamicFootstepAudio(
            walking,
            vel,
            profile,
            conf,
            totalVolume,
            compLoopSource,
            compOneShotSource,
            ref compStepTimer,
            ref lastCompClipIndex
        );
    }

    /// <summary>
    /// A profile with exactly one clip longer than 0.85 s plays as a continuous loop; otherwise
    /// clips play as single steps on a timer. The ref parameters keep each walker's cadence and
    /// last clip separate.
    /// </summary>
    private void PlayDynamicFootstepAudio(
        bool isMoving,
        float currentSpeed,
        LocationFootstepProfile profile,
        CharacterFootstepConfig config,
        float volume,
        AudioSource loopSource,
        AudioSource oneShotSource,
        ref float stepTimer,
        ref int lastClipIndex)
    {
        AudioClip firstClip = profile.stepClips[0];
        if (firstClip == null) return;

        if (profile.stepClips.Count == 1 && firstClip.length > 0.85f)
        {
            if (isMoving)
            {
                if (loopSource.clip != firstClip)
                {
                    loopSource.clip = firstClip;
                    // The start offset is random within the first 70% of the clip. It is set only
                    // when the clip changes, so a resumed loop continues from where it paused.
                    loopSource.time = Random.Range(0f, firstClip.length * 0.7f);
                }

                // Fades toward the target at 12 volume units per second, which takes about 0.08 s
                // from silence to full volume.
                loopSource.volume = Mathf.MoveTowards(loopSource.volume, volume, Time.deltaTime * 12f);
                // Example: base pitch 1 at 4 units/s gives 1.0, while 2 units/s gives 0.5, clamped
                // up to 0.7.
                loopSource.pitch = Mathf.Clamp(profile.basePitch * (currentSpeed / 4.0f), 0.7f, 1.4f);

                if (!loopSource.isPlaying)
                {
                    // UnPause resumes a paused loop at its position. Play runs only if that did
                    // not start it, for example when the loop was never played.
                    loopSource.UnPause();
                    if (!loopSource.isPlaying)
                        loopSource.Play();
                }
            }
            else
            {
                if (loopSource.isPlaying)
                {
                    // Fades out faster, at 18 per second, and pauses once volume reaches 0.01 or
                    // less, keeping the playback position.
                    loopSource.volume = Mathf.MoveTowards(loopSource.volume, 0f, Time.deltaTime * 18f);
                    if (loopSource.volume <= 0.01f)
                    {
                        loopSource.Pause();
                    }
                }
            }
        }
        else
        {
            // Step mode also stops the loop, so moving from a looping profile to a stepping one
            // leaves no loop playing.
            StopLoopSource(loopSource);

            if (!isMoving)
            {
                // While standing, the timer is held at 0.05, so the first step comes about 0.05 s
                // after movement starts.
                stepTimer = 0.05f;
                return;
            }

            stepTimer -= Time.deltaTime;

            if (stepTimer <= 0f)
            {
                float speedMult = Mathf.Clamp(currentSpeed / 4.0f, 0.6f, 2.2f);
                float actualInterval = config.customStepInterval / speedMult;

                // Random jitter of ±8%. Example: 0.19 s becomes 0.175–0.205 s.
                stepTimer = actualInterval * Random.Range(0.92f, 1.08f);

                AudioClip nextClip = ChooseNextClip(profile.stepClips, ref lastClipIndex);
                if (nextClip != null)
                {
                    oneShotSource.pitch = profile.basePitch * Random.Range(config.pitchRange.x, config.pitchRange.y);
                    oneShotSource.PlayOneShot(nextClip, volume);
                }
            }
        }
    }

    /// <summary>
    /// Returns null for no clips and the only clip for one. Otherwise a random roll that equals the
    /// last index moves to the next index, wrapping. Example: 3 clips, last 2, roll 2 gives 0.
    /// </summary>
    private AudioClip ChooseNextClip(List<AudioClip> clips, ref int lastIndex)
    {
        if (clips == null || clips.Count == 0) return null;
        if (clips.Count == 1) return clips[0];

        int rIdx = Random.Range(0, clips.Count);
        if (rIdx == lastIndex)
        {
            rIdx = (rIdx + 1) % clips.Count;
        }
        lastIndex = rIdx;
        return clips[rIdx];
    }

    /// <summary>
    /// The first profile that lists the current id wins. An unknown or missing location gets the
    /// first profile, and null comes back only when the list is empty.
    /// </summary>
    private LocationFootstepProfile GetCurrentLocationProfile()
    {
        string currentId = LocationManager.Instance != null ? LocationManager.Instance.CurrentLocation : "";

        if (!string.IsNullOrEmpty(currentId))
        {
            string loweredId = currentId.Trim().ToLower();
            foreach (var profile in locationProfiles)
            {
                if (profile.locationIds != null)
                {
                    foreach (string allowedId in profile.locationIds)
                    {
                        if (!string.IsNullOrEmpty(allowedId) && allowedId.Trim().ToLower() == loweredId)
                        {
                            return profile;
                        }
                    }
                }
            }
        }

        return locationProfiles.Count > 0 ? locationProfiles[0] : null;
    }

    /// <summary>
    /// Returns the hero only when the controller is enabled and its object is active in the
    /// hierarchy.
    /// </summary>
    private Transform GetActiveHeroTransform()
    {
        if (WorldManager.Instance != null && WorldManager.Instance.playerController != null)
        {
            var pc = WorldManager.Instance.playerController;
            if (pc.enabled && pc.gameObject.activeInHierarchy)
            {
                return pc.transform;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first non-null, enabled and active companion in list order.
    /// </summary>
    private Transform GetActiveCompanionTransform()
    {
        if (WorldManager.Instance == null || WorldManager.Instance.allCompanions == null)
            return null;

        foreach (var comp in WorldManager.Instance.allCompanions)
        {
            if (comp != null && comp.enabled && comp.gameObject.activeInHierarchy)
            {
                return comp.transform;
            }
        }
        return null;
    }

    /// <summary>
    /// Zeroes volume before pausing, so the next resume fades in from silence. Sources that are not
    /// playing are left untouched.
    /// </summary>
    private void StopLoopSource(AudioSource src)
    {
        if (src != null && src.isPlaying)
        {
            src.volume = 0f;
            src.Pause();
        }
    }

    /// <summary>
    /// Also stops the one-shot sources, cutting off steps that are still sounding.
    /// </summary>
    private void StopAllLoopingSources()
    {
        StopLoopSource(heroLoopSource);
        StopLoopSource(compLoopSource);
        if (heroOneShotSource != null && heroOneShotSource.isPlaying) heroOneShotSource.Stop();
        if (compOneShotSource != null && compOneShotSource.isPlaying) compOneShotSource.Stop();
    }

    /// <summary>
    /// Passing true silences every channel. Passing false does nothing here; sound returns once
    /// Update next finds a walker moving.
    /// </summary>
    public static void PauseAllFootsteps(bool pause)
    {
        if (Instance == null) return;
        if (pause)
        {
            Instance.StopAllLoopingSources();
        }
    }

    public static void UpdateFootstepVolumesLive()
    {
    }
}
