/*
 * Loads the plugin, binds the server-synchronized and client-only settings, and drives per-frame
 * tool input and settings application. Awake binds the config before registering items, hooks
 * setting changes and server syncs to a shared dirty flag, then patches each Harmony class
 * separately. Update first applies any pending settings, even on a dedicated server, and only on
 * clients ticks the hoe, input, pickup and axe-flag handlers. ToolConfig holds every entry and
 * parses list settings on demand. ToolState combines the per-tool player state with the server
 * switches to give the modes that are actually in effect. ToolInput reads the mode, reset and size
 * keys and reports each change on screen.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using LansaZo.Core;
using UnityEngine;

namespace LansaZo
{
    // ——— Плагин ———

    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elralix.Tools";
        public const string Name = "LansaZo";
        public const string Version = "0.1.0";

        /// <summary>
        /// Assigned in Awake before anything else, so later static code can log through it.
        /// </summary>
        internal static ManualLogSource Log = null!;
        internal static Plugin Instance = null!;

        private void Awake()
        {
            Log = Logger;
            Instance = this;
            // Binds the entries before anything reads them, since every ConfigEntry field stays
            // null until Bind runs.
            ToolConfig.Bind(Config);
            ToolItems.Register();
            // A local edit marks the same dirty flag as a server sync, so both are applied by the
            // next Update.
            Config.SettingChanged += (_, _) => ToolItems.MarkDirty();

            // Применяет всю пачку Update следующего кадра (общий dirty-флаг для предметов и кузницы).
            SynchronizationManager.OnConfigurationSynchronized += (_, _) => ToolItems.MarkDirty();

            // The patched count in the log is the number of classes whose patches applied, not the
            // number of methods.
            int patched = PatchEach(new Harmony(Guid));
            Log.LogInfo($"{Name} {Version} загружен ({(Application.isBatchMode ? "сервер: клавиши не подключаются" : "клиент")}, патчей {patched}).");
        }

        // По классу: сбой одного класса патчей не уносит патчи остальных.
        private static int PatchEach(Harmony harmony)
        {
            int patched = 0;
            // Only types that carry a HarmonyPatch attribute are processed. Each is patched inside
            // its own try, so a throwing class is logged and skipped while the rest still apply.
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                {
                    continue;
                }
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                    patched++;
                }
                catch (Exception e)
                {
                    Log.LogError($"{Name}: патч {type.Name} не применён: {e}");
                }
            }
            return patched;
        }

        private void Update()
        {
            // Settings are applied on a dedicated server too, before the batch-mode return below.
            // Its own try keeps a failure here from skipping the input handlers.
            try { ToolItems.ApplyIfDirty(); }
            catch (Exception e) { Log.LogError($"{Name}: применение настроек: {e}"); }
            // A dedicated server has no local player or keyboard, so the handlers below run only
            // on clients.
            if (Application.isBatchMode)
            {
                return;
            }
            // One try covers all four handlers: if one throws, the ones after it are skipped for
            // that frame.
            try
            {
                HoeControl.Tick();
                ToolInput.Tick();
                ToolPickup.Tick();
                AxeFlagsSync.Tick();
            }
            catch (Exception e)
            {
                Log.LogError($"{Name}: ввод: {e}");
            }
        }
    }

    // ——— Серверные настройки ———

    internal static class ToolConfig
    {
        /// <summary>
        /// Every entry is null until Bind runs; the input code checks Enabled for null before
        /// reading it.
        /// </summary>
        internal static ConfigEntry<bool> Enabled = null!;
        internal static ConfigEntry<int> Durability = null!;

        internal static ConfigEntry<string> LevelRadii = null!;
        internal static ConfigEntry<string> RaiseRadii = null!;
        internal static ConfigEntry<string> RaiseSteps = null!;
        internal static ConfigEntry<string> PathWidths = null!;
        internal static ConfigEntry<string> PaveWidths = null!;
        internal static ConfigEntry<int> RaiseStoneBase = null!;
        internal static ConfigEntry<int> PaveStoneBase = null!;
        internal static ConfigEntry<string> StaminaFactors = null!;

        internal static ConfigEntry<float> PickaxeDamage = null!;
        internal static ConfigEntry<float> AreaRadius = null!;
        internal static ConfigEntry<float> HeavyRadius = null!;
        internal static ConfigEntry<float> HeavyDamageFactor = null!;
        internal static ConfigEntry<float> HeavyCostFactor = null!;
        internal static ConfigEntry<string> HeavyAnimation = null!;
        internal static ConfigEntry<float> WideDigRadius = null!;
        internal static ConfigEntry<bool> Light = null!;
        internal static ConfigEntry<float> PickaxePickupRange = null!;

        internal static ConfigEntry<float> ChopDamage = null!;
        internal static ConfigEntry<float> LogAreaRadius = null!;
        internal static ConfigEntry<bool> DirectedFall = null!;
        internal static ConfigEntry<bool> NoSelfLogDamage = null!;
        internal static ConfigEntry<float> NoSelfLogSeconds = null!;
        internal static ConfigEntry<float> NoSelfLogRadius = null!;
        internal static ConfigEntry<bool> Uproot = null!;
        internal static ConfigEntry<bool> Careful = null!;
        internal static ConfigEntry<bool> Forester = null!;
        internal static ConfigEntry<string> ForesterTrees = null!;
        internal static ConfigEntry<float> AxePickupRange = null!;

        internal static ConfigEntry<KeyCode> SizeModifier = null!;
        internal static ConfigEntry<KeyCode> ModeKey = null!;
        internal static ConfigEntry<KeyCode> ResetKey = null!;

        // Настройка с IsAdminOnly: Jotunn синхронизирует её с сервера на клиенты.
        private static ConfigEntry<T> Server<T>(ConfigFile cfg, string section, string key, T value,
            string description, AcceptableValueBase? range = null)
            => cfg.Bind(section, key, value, new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

        /// <summary>
        /// Wraps AcceptableValueRange so each Bind call can pass bounds without naming the type.
        /// </summary>
        private static AcceptableValueRange<T> Range<T>(T min, T max) where T : IComparable
            => new AcceptableValueRange<T>(min, max);

        /// <summary>
        /// Every entry except the three key bindings is bound through Server and is therefore
        /// admin-only and synchronized. The ranges passed here limit what the config accepts; list
        /// entries are validated only when they are parsed.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = Server(cfg, "General", "Enabled", true,
                "false — режимы и операции инструментов отключены (горячие клавиши молчат). Предметы регистрируются всегда: иначе игра удалила бы уже выданные. Баланс: выключатель на случай перекоса экономики, предметы остаются в инвентарях обычными инструментами-основами.");
            Durability = Server(cfg, "General", "Durability", 800,
                "Прочность всех трёх инструментов (максимум, m_maxDurability). Больше — реже ремонт. У уже выданных предметов текущая прочность не меняется, меняется предел; ремонт — в чёрной кузне (рецепт-заглушка без изготовления).", Range(50, 10000));

            LevelRadii = Server(cfg, "Hoe", "LevelRadii", HoeSizes.Level.Text,
                "Радиусы выравнивания, м, через запятую (1–8, до 6 значений; мусор отбрасывается). Колесо мыши с модификатором листает размеры. Срезать землю — бесплатно; подсыпать — камень по объёму насыпи по ставке RaiseStoneBase (насыпь меньше четверти эталона — бесплатно). Баланс: чем больше радиус, тем быстрее стройка; цена — выносливость (StaminaFactors) и камень за насыпь.");
            RaiseRadii = Server(cfg, "Hoe", "RaiseRadii", HoeSizes.RaiseRadius.Text,
                "Радиусы поднятия земли, м, через запятую (1–4). Баланс: цена в камне растёт с квадратом радиуса.");
            RaiseSteps = Server(cfg, "Hoe", "RaiseSteps", HoeSizes.RaiseStep.Text,
                "Высота шага поднятия, м, через запятую (0,25–2; десятичная точка). Баланс: цена в камне растёт пропорционально шагу.");
            PathWidths = Server(cfg, "Hoe", "PathWidths", HoeSizes.PathWidth.Text,
                "Ширина тропинки, м, через запятую (0,5–6). Высота не меняется. Бесплатно.");
            PaveWidths = Server(cfg, "Hoe", "PaveWidths", HoeSizes.PaveWidth.Text,
                "Ширина мощения, м, через запятую (1–8). Баланс: цена в камне растёт втрое при удвоении ширины.");
            RaiseStoneBase = Server(cfg, "Hoe", "RaiseStoneBase", 2,
                "Камней за шаг 0,5 м на радиусе 2 м; прочие размеры — пропорционально объёму: base × (r/2)² × (шаг/0,5), вверх. По той же ставке платится насыпь «Выровнять» и «Мощения»: ceil(base × V / 6,28 м³), V — поднимаемый объём. 0 — поднятие и насыпь бесплатны. Баланс: главный тормоз земляных валов (камень — ограниченный ресурс).", Range(0, 20));
            PaveStoneBase = Server(cfg, "Hoe", "PaveStoneBase", 1,
                "Камней за мощение шириной 2 м; на 4 м втрое больше (степень log2(3)); насыпь — сверх этого по RaiseStoneBase. 0 — мостовая без базовой цены.", Range(0, 20));
            StaminaFactors = Server(cfg, "Hoe", "StaminaFactors", HoeSizes.Stamina.Text,
                "Множители выносливости по номеру размера (малый, средний, большой) на каждый удар: 1 — как у ванильной мотыги. Короче списка размеров — последнее значение; 0,1–10.");

            PickaxeDamage = Server(cfg, "Pickaxe", "PickaxeDamage", 65f,
                "Урон киркой (m_pickaxe) по жилам и камню; у основы из чёрного металла — 65. Уровень инструмента и урон оружием не меняются. Баланс: добыча с жилы зависит от числа кусков, а не от урона; больше урон — быстрее добыча.", Range(1f, 500f));
            AreaRadius = Server(cfg, "Pickaxe", "AreaRadius", 1.5f,
                "Радиус скола по площади, м: удар ломает все куски жилы в этом радиусе от точки попадания. Количество добычи не растёт, растёт скорость.", Range(0.5f, 5f));
            HeavyRadius = Server(cfg, "Pickaxe", "HeavyRadius", 3f,
                "Радиус тяжёлого удара (вторичная атака), м.", Range(1f, 8f));
            HeavyDamageFactor = Server(cfg, "Pickaxe", "HeavyDamageFactor", 1.5f,
                "Множитель урона тяжёлого удара.", Range(0.5f, 5f));
            HeavyCostFactor = Server(cfg, "Pickaxe", "HeavyCostFactor", 3f,
                "Множитель выносливости и износа тяжёлого удара. Баланс: быстрее добыча, но тяжёлым ударом не выгоднее расходуется прочность.", Range(1f, 10f));
            HeavyAnimation = Server(cfg, "Pickaxe", "HeavyAnimation", "swing_pickaxe",
                "Триггер анимации тяжёлого удара (вторичная атака). У ванильных кирок вторичной атаки нет; по умолчанию — тот же замах, что у обычного удара (swing_pickaxe), он точно есть в аниматоре игрока для кирки. Пусто — тяжёлого удара нет. Другие имена (например, sledge_attack, axe_secondary) не проверялись в игре.");
            WideDigRadius = Server(cfg, "Pickaxe", "WideDigRadius", 3f,
                "Радиус ямы в режиме «широкая копка», м. 0 — режим выключен.", Range(0f, 6f));
            Light = Server(cfg, "Pickaxe", "Light", true,
                "Кирка светит, пока в руке (как факел).");
            PickaxePickupRange = Server(cfg, "Pickaxe", "PickupRange", 6f,
                "С какого расстояния кирка подбирает добычу, м (0 — как у ванильной, стандартный подбор). Не увеличивает добычу.", Range(0f, 20f));

            ChopDamage = Server(cfg, "Axe", "ChopDamage", 95f,
                "Урон рубкой (m_chop); у основы из чёрного металла — 95. Боевой урон и уровень не меняются.", Range(1f, 500f));
            LogAreaRadius = Server(cfg, "Axe", "LogAreaRadius", 2f,
                "Радиус разделки: удар по лежащему бревну задевает все брёвна и половинки в радиусе, м. Стоящие деревья — по одному. Древесины столько же.", Range(0.5f, 6f));
            DirectedFall = Server(cfg, "Axe", "DirectedFall", true,
                "Дерево падает от игрока.");
            NoSelfLogDamage = Server(cfg, "Axe", "NoSelfLogDamage", true,
                "Падающий ствол не ранит владельца топора: удар ствола (HitType.Tree) не проходит NoSelfLogSeconds секунд после его удара этим топором по дереву или бревну, если игрок не дальше NoSelfLogRadius от места этого удара. Чей ствол, игра не сообщает: в этом окне и радиусе не ранит и чужой ствол. Других игроков и существ стволы бьют как обычно.");
            NoSelfLogSeconds = Server(cfg, "Axe", "NoSelfLogSeconds", 10f,
                "Сколько секунд после своего удара по дереву или бревну действует защита от стволов.", Range(1f, 60f));
            NoSelfLogRadius = Server(cfg, "Axe", "NoSelfLogRadius", 15f,
                "Защита от стволов действует, только пока игрок не дальше этого расстояния (м) от точки своего последнего удара по дереву или бревну. Баланс: меньше — уже зона, в которой игрока не ранит и чужой ствол.", Range(3f, 50f));
            Uproot = Server(cfg, "Axe", "Uproot", true,
                "Разрешить режим корчевания: пень разрушается вместе с деревом и отдаёт свою древесину. false — режим недоступен.");
            Careful = Server(cfg, "Axe", "Careful", true,
                "Разрешить бережный режим: удары не повреждают постройки игроков и саженцы. false — режим недоступен.");
            Forester = Server(cfg, "Axe", "Forester", true,
                "«Лесник»: при наличии семени того же дерева в инвентаре на месте срубленного сажается саженец, семя тратится. Сажает только при корчевании (иначе пень не даст саженцу вырасти) и если место годится по ванильным условиям роста. Баланс: лес не вырубается насовсем, но каждый саженец стоит семени. Без таблицы ForesterTrees ничего не сажает.");
            ForesterTrees = Server(cfg, "Axe", "ForesterTrees", ForestryTable.DefaultText,
                "Таблица «Лесника»: Дерево=Саженец:Семя через запятую (имена префабов). По умолчанию — ванильные пары l-1.0.21; деревьев без ванильного саженца (болотное, побеги Иггдрасиля, деревья Пепельных земель, снежные ели и сосны, осенние берёзы) в таблице нет. Пусто — «Лесник» ничего не сажает.");
            AxePickupRange = Server(cfg, "Axe", "PickupRange", 6f,
                "С какого расстояния топор подбирает добычу, м (0 — стандартный подбор). Прибавки к древесине нет.", Range(0f, 20f));

            // Клавиши — клиентские, не синхронизируются.
            SizeModifier = cfg.Bind("Keys", "SizeModifier", KeyCode.LeftAlt,
                "Клиентская (не рассылается). Колесо мыши при зажатой клавише листает размер мотыги (и не крутит камеру и деталь). EAQS использует LeftAlt только для перетаскивания своей панели, где инструмент размер не листает.");
            ModeKey = cfg.Bind("Keys", "ModeKey", KeyCode.K,
                "Клиентская. Переключение режима инструмента в руке. По умолчанию K: G занята ванильным радиальным меню, H — быстрым слотом 2 (EAQS, модпак).");
            ResetKey = cfg.Bind("Keys", "ResetKey", KeyCode.L,
                "Клиентская. Сброс фиксации высоты мотыги.");
        }

        /// <summary>
        /// Any slot not listed, including Level, falls to the default arm and reads the level
        /// radii. Each arm parses the current text on every call, so a changed value is seen at
        /// once.
        /// </summary>
        internal static float[] Sizes(SizeSlot slot) => slot switch
        {
            SizeSlot.RaiseRadius => HoeSizes.RaiseRadius.Parse(RaiseRadii.Value),
            SizeSlot.RaiseStep => HoeSizes.RaiseStep.Parse(RaiseSteps.Value),
            SizeSlot.PathWidth => HoeSizes.PathWidth.Parse(PathWidths.Value),
            SizeSlot.PaveWidth => HoeSizes.PaveWidth.Parse(PaveWidths.Value),
            _ => HoeSizes.Level.Parse(LevelRadii.Value),
        };

        /// <summary>
        /// Parsed on every call, like Sizes; if the list is shorter than the size list, the last
        /// factor covers the rest.
        /// </summary>
        internal static float[] Stamina() => HoeSizes.Stamina.Parse(StaminaFactors.Value);

        /// <summary>
        /// Last text parsed and its result. _forestryText starts null, so the first call always
        /// parses.
        /// </summary>
        private static string? _forestryText;
        private static ForestryTable _forestry = ForestryTable.Empty;

        // Один разбор на смену значения: таблицу не парсят на каждом ударе.
        internal static ForestryTable Forestry()
        {
            // Compares by string value: an unchanged table returns the cached parse, and any edit
            // triggers one new parse.
            string text = ForesterTrees.Value;
            if (text != _forestryText)
            {
                _forestryText = text;
                _forestry = ForestryTable.Parse(text);
                // Skipped records are logged on each new text, not on every call.
                if (_forestry.Errors.Count > 0)
                {
                    Plugin.Log.LogWarning("LansaZo: Axe.ForesterTrees — пропущены записи: " + string.Join("; ", _forestry.Errors.ToArray()));
                }
            }
            return _forestry;
        }

        /// <summary>
        /// Last text seen for each list name, so an unchanged bad value is not warned about again.
        /// </summary>
        private static readonly Dictionary<string, string> Warned = new();

        // Неверный список читается со значением по умолчанию; предупреждение в лог — один раз
        // на каждое новое значение.
        internal static void WarnBadLists()
        {
            WarnList("Hoe.LevelRadii", LevelRadii.Value, HoeSizes.Level);
            WarnList("Hoe.RaiseRadii", RaiseRadii.Value, HoeSizes.RaiseRadius);
            WarnList("Hoe.RaiseSteps", RaiseSteps.Value, HoeSizes.RaiseStep);
            WarnList("Hoe.PathWidths", PathWidths.Value, HoeSizes.PathWidth);
            WarnList("Hoe.PaveWidths", PaveWidths.Value, HoeSizes.PaveWidth);
            WarnList("Hoe.StaminaFactors", StaminaFactors.Value, HoeSizes.Stamina);
        }

        private static void WarnList(string name, string text, SizeSpec spec)
        {
            // Returns early only when this exact text was already checked, whether or not it
            // parsed.
            if (Warned.TryGetValue(name, out string? seen) && seen == text)
            {
                return;
            }
            // The text is stored before parsing, so a failing value warns once and warns again
            // only after it changes.
            Warned[name] = text;
            // The parsed list is discarded: the check only decides whether to warn, and the
            // readers parse again themselves.
            if (!SizeList.TryParse(text, spec.Fallback, spec.Min, spec.Max, out _))
            {
                Plugin.Log.LogWarning($"LansaZo: {name} = «{text}» — нет подходящих чисел ({spec.Min}–{spec.Max}), действует значение по умолчанию {spec.Text}.");
            }
        }
    }

    // ——— Состояние ———

    internal static class ToolState
    {
        internal static readonly HoeState Hoe = new();
        internal static readonly PickaxeState Pickaxe = new();
        internal static readonly AxeState Axe = new();

        // То, что реально действует сейчас: режимы — только при включённом плагине;
        // «широкая копка» при нулевом радиусе — обычный режим.
        internal static bool SharpEdge => ToolConfig.Enabled.Value && Hoe.SharpEdge;
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads as disabled, or wide dig with a radius ≤
        /// 0. Example: plugin enabled, mode WideDig, radius 0 gives Normal; radius 3 keeps WideDig.
        /// </summary>
        internal static PickaxeMode PickaxeModeNow => !ToolConfig.Enabled.Value || Pickaxe.Mode == PickaxeMode.WideDig && ToolConfig.WideDigRadius.Value <= 0f
            ? PickaxeMode.Normal
            : Pickaxe.Mode;
        /// <summary>
        /// The axe modes need the plugin switch, the server permission and the player's own choice
        /// all at once.
        /// </summary>
        internal static bool UprootNow => ToolConfig.Enabled.Value && ToolConfig.Uproot.Value && Axe.Uproot;
        internal static bool CarefulNow => ToolConfig.Enabled.Value && ToolConfig.Careful.Value && Axe.Careful;
    }

    // ——— Горячие клавиши ———
    // Переключатели — по ZInput.GetKeyDown в Update; колесо при зажатом модификаторе листает
    // размер мотыги.

    internal static class ToolInput
    {
        // Инструмент в правой руке, кэш на кадр.
        private static int _heldFrame = -1;
        /// <summary>
        /// Cache of the held tool kind for one frame. The player is part of the key, so a new local
        /// player in the same frame forces a fresh lookup.
        /// </summary>
        private static Player? _heldPlayer;
        private static ToolKind _held;

        /// <summary>
        /// The tool kind is worked out at most once per frame for the same player, although both
        /// Tick and ShouldSwallowWheel ask for it.
        /// </summary>
        internal static ToolKind HeldKind()
        {
            Player? player = Player.m_localPlayer;
            if (player == null)
            {
                return ToolKind.None;
            }
            int frame = Time.frameCount;
            if (frame != _heldFrame || player != _heldPlayer)
            {
                _heldFrame = frame;
                _heldPlayer = player;
                _held = ToolItems.KindOf(player.RightItem);
            }
            return _held;
        }

        // Любая игровая панель открыта — колесо листать размер нельзя: его тратили бы
        // прокрутка ассортимента, список рецептов и тому подобное.
        private static bool GameUiOpen() =>
            Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || Menu.IsVisible() || InventoryGui.IsVisible() ||
            Minimap.IsOpen() || StoreGui.IsVisible() || TextInput.IsVisible();

        internal static void Tick()
        {
            // Enabled is checked for null because Tick can run before Bind has created the
            // entries.
            if (Player.m_localPlayer == null || ToolConfig.Enabled == null || !ToolConfig.Enabled.Value)
            {
                return;
            }
            ToolKind held = HeldKind();
            // Nothing reacts while no tool is held or a game panel is open, so the keys keep their
            // normal meaning there.
            if (held == ToolKind.None || GameUiOpen())
            {
                return;
            }
            // The mode key works for all three tools. Reset and size stepping below are hoe-only.
            if (ZInput.GetKeyDown(ToolConfig.ModeKey.Value, false))
            {
                CycleMode(held);
            }
            if (held != ToolKind.Hoe)
            {
                return;
            }
            if (ZInput.GetKeyDown(ToolConfig.ResetKey.Value, false))
            {
                ToolState.Hoe.ResetHeight();
                Say("Мотыга: высота не зафиксирована, следующий удар «Выровнять» её запомнит");
            }
            // The wheel is read only while the modifier key is held; any nonzero scroll moves the
            // size by exactly one step.
            if (ZInput.GetKey(ToolConfig.SizeModifier.Value, false))
            {
                float scroll = ReadWheel();
                if (scroll != 0f)
                {
                    StepSize(scroll > 0f ? 1 : -1);
                }
            }
        }

        // Колесо при зажатом модификаторе и мотыге в руке уходит на размер.
        internal static bool ShouldSwallowWheel()
        {
            // Returns false while ReadWheel is reading, so the wheel value this class reads itself
            // is not reported as swallowed.
            if (_reading || ToolConfig.Enabled == null || !ToolConfig.Enabled.Value)
            {
                return false;
            }
            return HeldKind() == ToolKind.Hoe && !GameUiOpen() && ZInput.GetKey(ToolConfig.SizeModifier.Value, false);
        }

        // На время собственного чтения колеса ShouldSwallowWheel его не гасит.
        private static bool _reading;

        /// <summary>
        /// The finally block clears the flag even if the read throws, so the wheel cannot stay
        /// blocked.
        /// </summary>
        private static float ReadWheel()
        {
            _reading = true;
            try
            {
                return ZInput.GetMouseScrollWheel();
            }
            finally
            {
                _reading = false;
            }
        }

        private static void StepSize(int delta)
        {
            HoeState hoe = ToolState.Hoe;
            SizeSlot slot = hoe.ActiveSlot;
            float[] sizes = ToolConfig.Sizes(slot);
            // Step gets the list length and returns the new index into that list. The message
            // shows it 1-based, so index 2 of 3 sizes reads as "3/3".
            int next = hoe.Sizes.Step(slot, delta, sizes.Length);
            // The returned text is appended to the size message as it is.
            string flip = HoeControl.AfterSizeStep();
            Say($"Мотыга: {ToolTexts.SlotName(slot)} {ToolTexts.Meters(sizes[next])} ({next + 1}/{sizes.Length}){flip}");
        }

        private static void CycleMode(ToolKind kind)
        {
            switch (kind)
            {
                case ToolKind.Hoe:
                    HoeControl.CycleMode();
                    break;
                case ToolKind.Pickaxe:
                    // Passes whether wide dig is allowed, which is true only for a radius above 0.
                    PickaxeMode pickaxeMode = ToolState.Pickaxe.CycleMode(ToolConfig.WideDigRadius.Value > 0f);
                    Say($"Кирка: режим — {ToolTexts.PickaxeModeName(pickaxeMode)}");
                    break;
                case ToolKind.Axe:
                    bool uprootAllowed = ToolConfig.Uproot.Value;
                    bool carefulAllowed = ToolConfig.Careful.Value;
                    // With both axe modes disabled by the server, the state is left unchanged and
                    // only the notice is shown.
                    if (!uprootAllowed && !carefulAllowed)
                    {
                        Say("Топор: режимы отключены сервером");
                    }
                    else
                    {
                        ToolState.Axe.CycleMode(uprootAllowed, carefulAllowed);
                        Say($"Топор: корчевание {ToolTexts.OnOff(ToolState.Axe.Uproot)}, бережный {ToolTexts.OnOff(ToolState.Axe.Careful)}");
                    }
                    break;
            }
        }

        private static void Say(string text)
        {
            // The null-conditional call shows nothing when there is no local player.
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, text);
        }
    }
}
