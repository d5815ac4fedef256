/*
 * Runs a storage benchmark game from one XNA Game subclass whose Update and Draw both dispatch on
 * stateApp to per-screen methods. A Start press leads through sign-in, device selection and a
 * score load to the main menu, which branches to the test, rankings and about screens. The test
 * writes a texture's pixels to storage and reads them back three times on worker threads, scoring
 * the read time in milliseconds, lower being better. Local results and scores from System Link
 * peers merge into one name-keyed dictionary that keeps each name's lowest score, is trimmed to 50
 * and saved as XML.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Media;

namespace StorageHero
{
    /// <summary>
    /// The single Game subclass that owns every screen, timer, score collection, storage handle and
    /// network session. Update and Draw touch all of these members, and the test worker threads
    /// also write stateTest, stateApp, testDataLoaded and testingContainer.
    /// </summary>
    public class StorageHero : Microsoft.Xna.Framework.Game
    {
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        float           animIndexFloat;
        Texture2D       animDataTexture;
        Texture2D       animDataGlowTexture;
        /// <summary>
        /// Frame sets of the background data animation. LoadContent fills all 77 slots from
        /// numbered assets, and updateDataAnim wraps its index at this length, so the array size
        /// and the asset count must match.
        /// </summary>
        Texture2D[]     animDataTextures    = new Texture2D[77];
        Texture2D[]     animDataGlowTextures = new Texture2D[77];
        Color           ColorInProgress = Color.White;

        float animIndexSpeed = 1.0f;

        /// <summary>
        /// Glow alpha for the data animation, recomputed from animIndexSpeed on every draw.
        /// </summary>
        float           animAlphaFloat;
        Color           ColorAlpha = Color.White;

        string          scoreCurrentString;
        string          scoreHighString;

        Texture2D       testingInProgressTexture;

        Texture2D       mainmenuTexture;
        Texture2D       mainmenuAboutTexture;
        Texture2D       mainmenuRankingTexture;
        Texture2D       mainmenuTestTexture;
        Texture2D       mainmenuLadyBot;
        Texture2D       mainmenuLadyBotTrial;
        Texture2D       mainmenuPressStart;
        Texture2D       mainmenuLogo;
        Texture2D       mainmenuBragControl;
        /// <summary>
        /// Screen position of the high-score text on the main menu; updateScoreStrings recomputes
        /// it so that the text's bottom-right corner sits at (337, 137).
        /// </summary>
        Vector2         highscoreVector = new Vector2(337.0f, 127.0f);
        Color           highscoreColor = new Color(0.2509804f, 0.6627451f, 0.8784314f);

        /// <summary>
        /// Shared popup state: only one popup texture is shown at a time, and popupRect slides
        /// toward popupReferenceRect while popupAlphaFloat fades.
        /// </summary>
        PopupMode       popupMode;
        Rectangle       popupRect;
        Rectangle       popupReferenceRect;
        float           popupAlphaFloat;
        Color           ColorPopup = Color.White;
        Texture2D       popupTexture;
        Texture2D       popupTextureDevice;
        Texture2D       popupTextureTestInstructions;
        Texture2D       popupTextureCompareTrial;
        Texture2D       popupTextureCompare;
        Texture2D       popupTextureResults;
        Texture2D       popupTextureResultsTrial;
        Texture2D       popupTextureAbout;
        Texture2D       popupTextureCompareFader;
        Texture2D       popupTextureCompareFaderTrial;
        Texture2D       popupTextureExitTrial;
        Texture2D       popupTextureError;
        Texture2D       popupTextureSignIn;
        Texture2D       popupTexturePurchasePower;
        Texture2D       popupTextureErrorExtended;

        /// <summary>
        /// Sound effects played on popup open and close, menu moves and test start; the test loop
        /// has its own instance below.
        /// </summary>
        SoundEffect soundPopupStartEffect;
        SoundEffect soundPopupEndEffect;
        SoundEffect soundDataTestLoop;
        SoundEffect soundMenuSelectEffect;
        SoundEffect soundDataTestStartupEffect;
        
        SoundEffectInstance soundDataTestLoopInstance;


        /// <summary>
        /// Pixel data copied out of the imageSquare texture in LoadContent. It is the payload the
        /// test writes to storage, so its size sets how much data each test run moves.
        /// </summary>
        uint[]        testDataSample;
        /// <summary>
        /// Receives the array read back by testDoLoadData; each load replaces the reference with
        /// the deserialized array.
        /// </summary>
        uint[]        testDataLoaded;
        Texture2D     testDataTexture;
        /// <summary>
        /// Game-time stamps around the three timed loads. TimeStart is taken when the load phase
        /// begins, so the save phase is not counted.
        /// </summary>
        TimeSpan      TimeStart, TimeEnd;
        float           TimeResult;

        /// <summary>
        /// Set to request a save; handleAnyGameSaveRequests performs it once GameShouldSaveTimer
        /// has run down and no test is using storage.
        /// </summary>
        bool bGameShouldSave;

        /// <summary>
        /// A value of -1 in either score means no score yet. Scores are milliseconds, and a lower
        /// value is a better result.
        /// </summary>
        int scoreCurrent = -1;
        int scoreHigh = -1;
        string incomingName = "";
        Highscore myHighscore;
        Random MyRandom;

        /// <summary>
        /// Networking timers counted in Update calls: the resting limit is the wait between
        /// sessions, the time limit how long a session stays in use, and networkingDelay a pause
        /// before the state machine runs again.
        /// </summary>
        private int networkingRestingLimit;
        private int networkingTimeLimit;
        private int networkingTimeCurrent;
        private int networkingRestingCurrent;
        private int networkingDelay;

        string NetworkingStringTest;

        /// <summary>
        /// Handle of whichever asynchronous find, create or join is in flight; networkMode says
        /// which End method must complete it, and null means nothing is pending.
        /// </summary>
        IAsyncResult async_result = null;

        /// <summary>
        /// stateNetworking is the phase of the networking cycle, networkMode the asynchronous step
        /// within it, and exitMode records which screen opened the exit or no-power popup.
        /// </summary>
        NetworkingState stateNetworking;
        NetworkMode networkMode;
        ExitMode exitMode;

        /// <summary>
        /// Set when an invite is accepted in trial mode so that updateMain opens the purchase flow
        /// once the Guide has closed.
        /// </summary>
        bool isRespondingToInvite;

        NetworkSession networkSession;
        /// <summary>
        /// Countdown, in Update calls, before a requested save runs. After a save it is left below
        /// zero, so a later request that does not reset it saves on the first eligible Update.
        /// </summary>
        private int GameShouldSaveTimer;

        /// <summary>
        /// Display copy of the dictionary values, rebuilt by scoresMakeDisplayList on every draw of
        /// the rankings screen.
        /// </summary>
        List<Highscore> listHighscores = new List<Highscore>();
        /// <summary>
        /// All known scores keyed by gamertag. Every merge path keeps the lower score for a name
        /// already present, and scoresTrimDictionary replaces this instance with a new one.
        /// </summary>
        Dictionary<string, Highscore> dictionaryHighscores = new Dictionary<string, Highscore>();


        /// <summary>
        /// Top-level screen selector read by both Update and Draw; it starts at the press-Start
        /// screen even though mainState is the enum's first value.
        /// </summary>
        AppState stateApp = AppState.startState;
        StorageState stateStorage;
        TestState stateTest;
        CompareState stateCompare;
        PressStartState startState;
        ErrorMode errorMode;
        ResultState stateResults;
        MainMenuSelectionState stateMenu;
        /// <summary>
        /// Number of main-menu entries; normalizeMenuState uses it to clamp stateMenu to the values
        /// 0 through 2.
        /// </summary>
        int MainMenuSelectionMax = 3;

        Rectangle viewRect;

        private SpriteFont fontScores;
        private SpriteFont fontResults;
        private SpriteFont fontDataEffect;
        private SpriteFont fontHighscore;
        private SpriteFont fontResultsTrial;


        Texture2D backgroundTexture;

        /// <summary>
        /// Pad states for edge detection: a button counts as pressed only when gamepadCurrent shows
        /// it down and gamepadPrevious, copied at the end of Update, shows it up.
        /// </summary>
        GamePadState gamepadCurrent;
        GamePadState gamepadPrevious;
        GamePadState gamepadIntermediate;

        /// <summary>
        /// Pad index chosen on the start screen; all later input, sign-in, storage and Guide calls
        /// use it.
        /// </summary>
        PlayerIndex controllingPlayer;

        /// <summary>
        /// Cached signed-in gamer for the controlling pad. Several methods, CanPlayerBuyGame
        /// included, reassign it as a side effect, so it holds whatever the last lookup returned.
        /// </summary>
        SignedInGamer gamer;

        /// <summary>
        /// Lets updateNoPower open the marketplace automatically only once per visit to the
        /// no-power screen; buyGame clears it when it enters that screen.
        /// </summary>
        private bool bHasTriedToBuyFromNoPowerAlready; 

        float pressStartAlpha;
        Color ColorPressStart;

        /// <summary>
        /// Analytics pair with 2 as the starting value; makeAnalyticalRandomPreset changes the
        /// setting to 1 or 3 at random, and makeAnalyticalEntry copies it into the vote.
        /// </summary>
        int analyticsMyVote = 2;
        int analyticsMySetting = 2;

        Dictionary<string, bool> previousHosts_ = new Dictionary<string, bool>();

        /// <summary>
        /// One writer and one reader are reused for every score packet sent and received.
        /// </summary>
        PacketWriter packetWriter = new PacketWriter();
        PacketReader packetReader = new PacketReader();

        bool debugControls;

        int ErrorNumber;

        AboutMode aboutMode;


        /// <summary>
        /// Pitch offset derived from the animation speed; updateDataAnim clamps it to 2 before
        /// subtracting 1.
        /// </summary>
        float soundDataAnimPitchFloat;

        /// <summary>
        /// Worker threads for the test: the first writes the data, the second runs the timed reads.
        /// They report progress only by writing stateTest, which updateTest polls.
        /// </summary>
        Thread          testDataSetupThread;
        Thread          testDataThread;

        string BragString;
        FriendCollection friendCollectionBrags;

        LocalNetworkGamer localGamer;
        NetworkGamer senderForProcessing;

        /// <summary>
        /// Scratch values for parsing a received score packet; receiveIncomingHighscore resets them
        /// before each packet.
        /// </summary>
        int incomingNameLength;
        int incomingScore;
        int incomingScoreLength;
        int incomingIndexPosition;
        string incomingNetString = "";
        int incomingTestEOF;

        Highscore tempHighscore;

        FriendCollection friendCollectionForInvite;
        /// <summary>
        /// Sessions from the last search that have a free public slot and a host not tried since
        /// this console last created a session.
        /// </summary>
        List<AvailableNetworkSession> ansList = new List<AvailableNetworkSession>();
        AvailableNetworkSession randomANS;

        int networkingBundlesExpected;

        LocalNetworkGamer localGamerForSendingScores;

        /// <summary>
        /// Scratch values for building the outgoing score packet in sendScoreList.
        /// </summary>
        string netStringForSendingScores = "";
        int tempNameLengthForSendingScores;
        int tempScoreForSendingScores;
        int tempScoreLengthForSendingScores;
        string tempNameForSendingScores = "";

        bool bControllerHasBecomeDisconnected;

        /// <summary>
        /// Position of the result text, recomputed each draw so the text stays centred as its width
        /// changes.
        /// </summary>
        Vector2 vectorTestResult;

        FadeMode stateTestingInProgressFader;

        /// <summary>
        /// Thirty-two rows of random binary digits built once at start-up; the ToDraw list holds
        /// the fourteen rows shown at present, picked from these at random.
        /// </summary>
        List<string> listTestingEffectStrings = new List<string>();
        List<string> listTestingEffectStringsToDraw = new List<string>();
        List<Vector2> listTestingEffectVectors = new List<Vector2>();

        /// <summary>
        /// The binary rows are drawn in white at 0.35 alpha; the progress colour is rebuilt each
        /// draw from testingProgressFloat.
        /// </summary>
        Color ColorTestingEffect = new Color(1f, 1f, 1f, 0.35f);
        Color ColorTestingEffectProgress = new Color(1f, 1f, 1f, 0.35f);

        /// <summary>
        /// Counter and threshold that set how often the binary rows are reshuffled: every Draw
        /// while a test runs, every other Draw otherwise.
        /// </summary>
        int testingEffectIndex = 0;
        int testingEffectThreshold = 30;
        /// <summary>
        /// Alpha for the pulsing testing-in-progress overlay. It runs from 0 up to 2, and since
        /// Color clamps components to 1, the upper half of the range holds the overlay fully opaque
        /// before it fades.
        /// </summary>
        float testingProgressFloat;

        string tempStringMakeTestingEffect = "";
        Vector2 tempVectorMakeTestingEffect;

        List<string> tempListPerturb = new List<string>();
        string tempStringPerturb = "";

        string drawEffectString = "";
        Vector2 drawEffectVector;

        Rectangle dataRect;

        /// <summary>
        /// Random horizontal jitter, in pixels, applied to the glow layer of the data animation;
        /// drawDataAnim scales it with the animation speed.
        /// </summary>
        int dataXOffset = 0;
        float dataXOffsetFloat = 0.0f;

        StateDebugOutput                stateDebugOutput = StateDebugOutput.debugOff;

        int debugNetworkTrafficR;
        int debugNetworkTrafficS;
        int debugNetworkTrafficDelay;

        /// <summary>
        /// Stays true until DoLoadGame has passed its missing-file check once. While true, a save
        /// that must first ask for a device is queued as savingButFirstLetsLoad, which reads the
        /// file before writing.
        /// </summary>
        bool bNeedToLoadDataBeforeSavingNew = true;



        /// <summary>
        /// Pending storage-device selector call; requestStorage starts at most one at a time,
        /// guarded by StorageRequested, and handleAnyPendingStorageRequests completes it.
        /// </summary>
        IAsyncResult                    storage_result = null;
        bool                            StorageRequested = false;

        /// <summary>
        /// Selected storage device; null until a selector call returns one, and resetAll clears it
        /// so the next session asks again.
        /// </summary>
        StorageDevice                   device;
        StorageRequestMode              storageMode;
        StorageHealth                   storageHealth;

        // save
        string tempStringForSaving = "";
        int tempIntForSaving = 0;
        /// <summary>
        /// Container used by the test delete and load steps; the threaded entry points dispose it
        /// first if it is still open.
        /// </summary>
        StorageContainer                testingContainer;

        // Trim Dictionary
        int scoresMaxDictionarySize = 50;
        /// <summary>
        /// Scratch values for scoresTrimDictionary, which keeps at most scoresMaxDictionarySize
        /// (50) entries.
        /// </summary>
        string tempNameTrim = "";
        int tempScoreTrim;
        Highscore tempHighscoreTrim;

        /// <summary>
        /// Scratch values for scoresCombineDictionaries.
        /// </summary>
        string incomingNameCombine = "";
        int incomingScoreCombine;
        Highscore incomingHighscoreCombine;

        Dictionary<string, Highscore> dictionaryScoresTempTrim;

        int tempScoreAddToDictionary;
        string tempNameAddToDictionary;
        Highscore tempHighscoreAddToDictionary;

        FriendCollection friendsCollection;

        int tempScoreAddLocalToDictionary;
        string tempNameAddLocalToDictionary = "";
        Highscore tempHighscoreAddLocalToDictionary;

        /// <summary>
        /// Rankings scrolling: listHighscoresDrawIndex is the first row shown and
        /// listHighscoresDrawMax the row count, so the index ranges from 0 to the list count minus
        /// 13.
        /// </summary>
        int listHighscoresDrawIndex = 0;
        int listHighscoresDrawMax = 13;
        string stringDrawScoresList = "";
        string s_iDrawScoresList = "";
        string spacerFirst = "";
        Vector2 vectorDrawScoresList;
        int intDrawScoresList;

        /// <summary>
        /// Trial rankings list the player's friends, then fill with fixed names up to this count;
        /// friendsCapItOff holds how many fill rows are needed.
        /// </summary>
        int friendsMaxToDisplay = 8;
        int friendsCapItOff;
        string stringDrawScoresListTrial = "";
        string s_iDrawScoresListTrial = "";
        Vector2 vectorDrawScoresListTrial;

        /// <summary>
        /// Gamertags of hosts the join logic has already tried; cleared whenever this console
        /// creates its own session, so every host becomes eligible again.
        /// </summary>
        List<string> previousSessionHostsList = new List<string>();
        Dictionary<string, DateTime> previousSessionHostsDictionary = new Dictionary<string, DateTime>();

        /// <summary>
        /// Requests a 1280 by 720 back buffer and subscribes to the static
        /// NetworkSession.InviteAccepted event, so an accepted invite is handled on any screen.
        /// </summary>
        public StorageHero()
        {
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
            graphics.PreferredBackBufferWidth = 1280;
            graphics.PreferredBackBufferHeight = 720;
            
            NetworkSession.InviteAccepted += InviteAcceptedEventHandler;
        }

        protected override void Initialize()
        {
            // The gamer services component pumps the services that the Guide, sign-in, friends and
            // network calls elsewhere depend on.
            Components.Add(new GamerServicesComponent(this));
            NetworkingStringTest = "";
            MyRandom = new Random();
            // makeTestingEffectDataSet draws from MyRandom, so the Random instance must be created
            // on the line before.
            makeTestingEffectDataSet();
            base.Initialize();
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            // Full-screen destination rectangle used by almost every full-screen sprite.
            viewRect = new Rectangle(0, 0, graphics.GraphicsDevice.Viewport.Width, graphics.GraphicsDevice.Viewport.Height);

            soundDataTestLoop = Content.Load<SoundEffect>("sounds/datatestLoop");
            // A looping instance is kept so updateDataAnim can change its pitch and stop it;
            // SoundEffect.Play returns no handle that would allow either.
            soundDataTestLoopInstance = soundDataTestLoop.CreateInstance();
            soundDataTestLoopInstance.IsLooped = true;

            soundPopupStartEffect =         Content.Load<SoundEffect>("sounds/popupStart4");
            soundPopupEndEffect =           Content.Load<SoundEffect>("sounds/popupEnd4");
            
            soundMenuSelectEffect =         Content.Load<SoundEffect>("sounds/menuButtonSelect");
            soundDataTestStartupEffect =    Content.Load<SoundEffect>("sounds/popupEnd3");

            backgroundTexture =             Content.Load<Texture2D>("screenGreenBackground");

            popupTexture =                  Content.Load<Texture2D>("imageSquare");
            popupTextureDevice =            Content.Load<Texture2D>("screenPopupDevice");
            popupTextureTestInstructions =  Content.Load<Texture2D>("screenPopupTest");
            popupTextureCompareTrial =      Content.Load<Texture2D>("screenPopupRankingsTrial");
            popupTextureCompare =           Content.Load<Texture2D>("screenPopupRankings");
            popupTextureCompareFader =      Content.Load<Texture2D>("screenPopupRankingsFader");
            popupTextureCompareFaderTrial = Content.Load<Texture2D>("screenPopupRankingsFaderTrial");
            popupTextureResults =           Content.Load<Texture2D>("screenPopupResults");
            popupTextureResultsTrial =      Content.Load<Texture2D>("screenPopupResultsTrial");
            popupTextureAbout =             Content.Load<Texture2D>("screenPopupAbout");
            popupTextureExitTrial =         Content.Load<Texture2D>("screenPopupExitTrial");
            popupTextureError =             Content.Load<Texture2D>("screenPopupError");
            popupTextureSignIn =            Content.Load<Texture2D>("screenPopupSignIn");
            popupTexturePurchasePower =     Content.Load<Texture2D>("screenPopupPurchasePower");
            popupTextureErrorExtended =     Content.Load<Texture2D>("screenPopupErrorExtended");
            
            testingInProgressTexture =      Content.Load<Texture2D>("screenTestingInProgress");
            
            mainmenuTexture =               Content.Load<Texture2D>("screenMainMenu");
            mainmenuAboutTexture =          Content.Load<Texture2D>("screenMainMenu_About");
            mainmenuTestTexture =           Content.Load<Texture2D>("screenMainMenu_Test");
            mainmenuRankingTexture =        Content.Load<Texture2D>("screenMainMenu_Ranking");
            mainmenuLadyBot =               Content.Load<Texture2D>("screenLadyBot");
            mainmenuLadyBotTrial =          Content.Load<Texture2D>("screenLadyBotTrial");
            mainmenuPressStart =            Content.Load<Texture2D>("screenMainMenu_PressStart");
            mainmenuLogo =                  Content.Load<Texture2D>("screenMainMenu_Logo");
            mainmenuBragControl =           Content.Load<Texture2D>("screenBragControl");

            fontScores =                    Content.Load<SpriteFont>("fontScores");
            fontResults =                   Content.Load<SpriteFont>("fontResults");
            fontResultsTrial =              Content.Load<SpriteFont>("fontResultsTrial");
            fontDataEffect =                Content.Load<SpriteFont>("fontData");
            fontHighscore =                 Content.Load<SpriteFont>("fontHighscore");

            // The test payload is the texture's pixels as packed 32-bit values; testDataLoaded
            // gets an array of the same length before any load replaces it.
            testDataTexture =               Content.Load<Texture2D>("imageSquare");
            testDataSample = new uint[testDataTexture.Width * testDataTexture.Height];
            testDataTexture.GetData<uint>(testDataSample);
            testDataLoaded = new uint[testDataTexture.Width * testDataTexture.Height];

            // Loads 77 frame pairs; asset suffixes start at 174, so i = 0 loads anim_data_174 and
            // i = 76 loads anim_data_250.
            for (int i = 0; i < animDataTextures.Count(); i++)
            {           
                string animDataAssetName = "animData/anim_data_" + (174 + i);
                animDataTextures[i] = Content.Load<Texture2D>(animDataAssetName);
                string animDataGlowAssetName = "animDataGlow/anim_data_glow_low_" + (174 + i);
                animDataGlowTextures[i] = Content.Load<Texture2D>(animDataGlowAssetName);
            }

            // Starts on the first frame so Draw has textures before the first Update changes them.
            animDataTexture = animDataTextures[0];
            animDataGlowTexture = animDataGlowTextures[0];
        }

        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Update
        /// </summary>
        /// <param name="gameTime">Game Time</param>
        protected override void Update(GameTime gameTime)
        {      
            // Each Update advances the shared animations, reads the controlling pad, runs the
            // current screen, services storage and save requests, checks the controller, stores
            // the pad state, and pumps networking. Animation and popup tweening run first on every
            // screen, so a popup started anywhere finishes its slide.
            updateDataAnim();
            updatePopup();
            
            // Only the controlling pad is read here; the start screen polls all four pads itself.
            gamepadCurrent = GamePad.GetState(controllingPlayer);

            if (gamepadCurrent.Triggers.Left > 0.5)
            {
                if (gamepadPrevious.Triggers.Left < 0.5)
                {
                    switch(stateDebugOutput)
                    {
                        case StateDebugOutput.debugOn:
                            break;
                        case StateDebugOutput.debugOff:
                            break;
                    }
                }
            }

            // Debug shortcuts act only when debugControls is set.
            debugHandleInput();

            // -------------------------------------------------------
            switch (stateApp)
            {
                case AppState.startState:               
                    updateStart();    
                    break;

                case AppState.mainState:                
                    updateMain();     
                    break;

                case AppState.exitState:         
                    updateExit();     
                    break;                

                case AppState.storageState:          
                    updateStorage();  
                    break;

                case AppState.noPowerState:            
                    updateNoPower();  
                    break;

                case AppState.compareState:         
                    updateCompare(gameTime);  
                    break;

                case AppState.testState:
                    updateTest(gameTime); 
                    break;

                case AppState.upsellState:        
                    updateUpsell();      
                    break;

                case AppState.aboutState:          
                    updateAbout();    
                    break;

                case AppState.errorState:            
                    updateError();    
                    break;

            }
      
            
            // Storage and save servicing run after the screen logic, so requests made by this
            // Update's input are looked at in the same Update.
            handleAnyPendingStorageRequests();
            handleAnyGameSaveRequests();

            // The start screen has no controlling pad yet, so the disconnect check is skipped
            // there.
            if (stateApp != AppState.startState)
            {
                checkIfControllerConnected();
            }


            // Must follow every input check of this Update; moving it earlier would make each
            // pressed-and-released test compare a state with itself.
            gamepadPrevious = gamepadCurrent;


            // Background score exchange runs only on interactive screens of the full version and
            // pauses during the start, sign-in, storage, purchase and error screens.
            if (stateApp != AppState.exitState && stateApp != AppState.noPowerState && stateApp != AppState.startState 
                && stateApp != AppState.storageState && stateApp != AppState.upsellState && stateApp != AppState.errorState && Guide.IsTrialMode == false)
            {
                updateNetworking();
            }


            // NetworkSession.Update has to be pumped every frame for the session to send and
            // receive; exceptions from it are swallowed so a broken session does not stop the game
            // loop.
            if (networkSession != null)
            {
                try
                {
                    networkSession.Update();
                }
                catch(Exception e)
                {
                }
            }



            base.Update(gameTime);
        }







        /// <summary>
        /// debug input
        /// </summary>
        private void debugHandleInput()
        {
            // The right shoulder toggles the session on every Update it is held, while the other
            // shortcuts are edge-triggered.
            if (debugControls)
            {
                if (gamepadCurrent.Buttons.RightShoulder == ButtonState.Pressed)
                {
                   debugToggleNetworkSession();
                }

                if (gamepadCurrent.Buttons.LeftShoulder == ButtonState.Pressed)
                {
                    if (gamepadPrevious.Buttons.LeftShoulder == ButtonState.Released)
                    {
                        networkingReset();
                    }
                }

                if (gamepadCurrent.DPad.Right == ButtonState.Pressed)
                {
                    if (gamepadPrevious.DPad.Right == ButtonState.Released)
                    {
                       debugForceSave();
                    }
                }

                // Up adds a random test score and Down empties the score dictionary.
                if (gamepadCurrent.DPad.Up == ButtonState.Pressed)
                {
                    if (gamepadPrevious.DPad.Up == ButtonState.Released)
                    {
                        scoresMakeNewScoreAndAdd();
                    }
                }

                if (gamepadCurrent.DPad.Down == ButtonState.Pressed)
                {
                    if (gamepadPrevious.DPad.Down == ButtonState.Released)
                    {
                        scoresResetDictionaryForTesting();
                    }
                }
            }
        }

        /// <summary>
        /// Handle any game save requests
        /// </summary>
        private void handleAnyGameSaveRequests()
        {
            // Saving waits while the test is writing, between its phases or reading, so the save
            // file and the test data are not written together; the timer only counts down while
            // that holds.
            if (bGameShouldSave)
            {
                if (stateTest != TestState.bTestBeginSave && stateTest != TestState.cBeginLoad && stateTest != TestState.dTestingInProgress)
                {
                    // With the timer at 30 the checks see 30 down to 1 and skip, and the 31st
                    // eligible Update saves; the decrement after the save leaves it at -1.
                    if (GameShouldSaveTimer <= 0)
                    {
                        saveGameThreaded();
                        bGameShouldSave = false;
                    }
                    GameShouldSaveTimer--;
                }
            }
        }

        /// <summary>
        /// Update Error
        /// </summary>
        private void updateError()
        {
            // The first Update in the error state shows the popup once and moves errorMode to
            // input. ErrorNumber counts these entries across resets, because resetAll does not
            // clear it.
            if (errorMode != ErrorMode.inputMode)
            {
                ErrorNumber++;

                // From the second error on, the extended popup is shown and dismissing it exits
                // the game instead of restarting.
                if (ErrorNumber >= 2)
                {
                    popupStart(popupTextureErrorExtended);
                }
                else
                {
                    popupStart(popupTextureError);
                }

                errorMode = ErrorMode.inputMode;

                // Any network session is torn down on error; networkingReset, called from
                // resetAll, restarts the search after its delay.
                if (networkSession != null)
                {
                    try
                    {
                        networkSession.Dispose();
                    }
                    catch (Exception e)
                    {
                    }

                    networkSession = null;
                }
            }

            if (gamepadCurrent.Buttons.A == ButtonState.Pressed)
            {
                if (gamepadPrevious.Buttons.A == ButtonState.Released)
                {
                    popupEnd();

                    if (ErrorNumber >= 2)
                    {
                        Exit();
                    }

                    // Exit only asks the framework to close, so resetAll still runs in this
                    // Update.
                    resetAll();
                }
            }
        }

        /// <summary>
        /// Update about
        /// </summary>
        private void updateAbout()
        {
            // The about screen runs a four-step cycle: one idle Update, start the popup, wait for
            // A or B, then one more Update that returns to the main menu with the mode reset for
            // the next visit.
            if (aboutMode == AboutMode.defaultMode)
            {
                aboutMode = AboutMode.popMode;
            }
            else if (aboutMode == AboutMode.popMode)
            {
                popupStart(popupTextureAbout);
                aboutMode = AboutMode.inputMode;
            }
            else if (aboutMode == AboutMode.inputMode)
            {
                // A and B both close the popup; the return to the main menu happens on the next
                // Update through resetMode.
                if (gamepadCurrent.Buttons.A == ButtonState.Pressed && gamepadPrevious.Buttons.A == ButtonState.Released)
                {
                    aboutMode = AboutMode.resetMode;
                    popupEnd();
                }

                if (gamepadCurrent.Buttons.B == ButtonState.Pressed)
                {
                    if (gamepadPrevious.Buttons.B == ButtonState.Released)
                    {
                        aboutMode = AboutMode.resetMode;
                        popupEnd();
                    }
                }
            }
            else if (aboutMode == AboutMode.resetMode)
            {
                aboutMode = AboutMode.defaultMode;
                stateApp = AppState.mainState;
            }    
        }

        /// <summary>
        /// Update the popup
        /// </summary>
        private void updatePopup()
        {

            // Popup tween: setup centres the rectangle by the texture size, drops it 105 pixels
            // with alpha 0; popUp raises it 15 pixels and adds 0.15 alpha per Update; popDown
            // reverses that. With 105 / 15 = 7 steps, alpha reaches 1.05 and is clamped to 1 on
            // the seventh step, so each slide takes seven Updates before waitInput or
            // finishedMode.
            if (popupMode == PopupMode.setup)
            {
                // The size comes from popupTexture, which popupStart has just set, so each popup
                // is centred by its own dimensions.
                popupReferenceRect = new Rectangle(((graphics.GraphicsDevice.Viewport.Width / 2) - popupTexture.Width / 2), ((graphics.GraphicsDevice.Viewport.Height / 2) - popupTexture.Height / 2), popupTexture.Width, popupTexture.Height);
                popupRect = popupReferenceRect;
                popupRect.Y = popupRect.Y + 105;
                popupAlphaFloat = 0.0f;
                ColorPopup = new Color(1f, 1f, 1f, popupAlphaFloat);
                popupMode = PopupMode.popUp;
            }
            else if (popupMode == PopupMode.popUp)
            {
                if (popupRect.Y > popupReferenceRect.Y)
                {
                    popupRect.Y = popupRect.Y - 15;
                    popupAlphaFloat = popupAlphaFloat + 0.15f;
                    if (popupAlphaFloat > 1)
                    {
                        popupAlphaFloat = 1.0f;
                    }
                }
                else
                {
                    // Screens test for waitInput before reading buttons, so input is ignored until
                    // the slide has finished.
                    popupMode = PopupMode.waitInput;
                }
            }
            else if (popupMode == PopupMode.popDown)
            {
                if (popupRect.Y < popupReferenceRect.Y + 105)
                {
                    popupRect.Y = popupRect.Y + 15;
                    popupAlphaFloat = popupAlphaFloat - 0.15f;
                    if (popupAlphaFloat < 0)
                    {
                        popupAlphaFloat = 0.0f;
                    }
                }
                else
                {
                    // drawPopup does not draw finishedMode, so the popup disappears here.
                    popupMode = PopupMode.finishedMode;
                }
            }
        }

        /// <summary>
        /// Update the data animation
        /// </summary>
        private void updateDataAnim()
        {
            // Speed is in animation frames per Update. It rises by 0.035 per Update while a test
            // runs, capped at 14, so from 1.0 it needs about 372 Updates to reach the cap;
            // otherwise it falls by 0.2 per Update to a floor of 0.5.
            if (stateTest == TestState.dTestingInProgress)
            {
                animIndexSpeed = animIndexSpeed + 0.035f;
                if (animIndexSpeed > 14)
                {
                    animIndexSpeed = 14;
                }
            }
            else
            {
                animIndexSpeed = animIndexSpeed - 0.2f;
                if (animIndexSpeed < 0.5f)
                {
                    animIndexSpeed = 0.5f;
                }
            }

            // The loop sound stops only once the animation has slowed to its floor and no save or
            // read phase is under way, so the sound winds down with the animation after a test.
            if (stateTest != TestState.bTestBeginSave && stateTest != TestState.dTestingInProgress && animIndexSpeed <= 0.6f)
            {
                if (soundDataTestLoopInstance.State == SoundState.Playing)
                {
                    soundDataTestLoopInstance.Stop();
                }
            }

            // Pitch follows speed as speed / 5, capped at 2, minus 1: the resting 0.5 gives -0.9,
            // a speed of 5 gives 0, and from 10 upward it stays at 1, the top of the pitch range.
            soundDataAnimPitchFloat = animIndexSpeed / 5f;
            if (soundDataAnimPitchFloat > 2f)
            {
                soundDataAnimPitchFloat = 2f;
            }

            soundDataTestLoopInstance.Pitch = -1f + soundDataAnimPitchFloat;

            // The frame is picked before the index advances, and the index wraps by the array
            // length; for example 76.5 + 14 = 90.5 becomes 13.5, so fast playback skips frames
            // instead of running past the end.
            animDataTexture = animDataTextures[(int)animIndexFloat];
            animDataGlowTexture = animDataGlowTextures[(int)animIndexFloat];
            animIndexFloat = animIndexFloat + animIndexSpeed;

            if (animIndexFloat > animDataTextures.Count() - 1)
            {
                animIndexFloat = animIndexFloat - animDataTextures.Count();
            }
        }

        /// <summary>
        /// Debug helper that empties every stored score.
        /// </summary>
        private void scoresResetDictionaryForTesting()
        {
            dictionaryHighscores.Clear();
        }

        /// <summary>
        /// Debug helper that schedules a save 30 Updates ahead through handleAnyGameSaveRequests.
        /// </summary>
        private void debugForceSave()
        {
            bGameShouldSave = true;
            GameShouldSaveTimer = 30;
        }

        /// <summary>
        /// Debug toggle: with no session it restarts the search state machine, otherwise it tears
        /// the session down and parks networking in idle.
        /// </summary>
        private void debugToggleNetworkSession()
        {
            if (networkSession == null)
            {
                debugNetworkingStart();
            }
            else
            {
                debugNetworkingStop();
            }
        }

        /// <summary>
        /// Clearing the delay and returning to defaultState lets updateNetworking start a new
        /// search on its next pass.
        /// </summary>
        private void debugNetworkingStart()
        {
            networkingDelay = 0;
            stateNetworking = NetworkingState.defaultState;
            networkMode = NetworkMode.defaultMode;
        }

        /// <summary>
        /// The assignments after the catch repeat those in the try, so the session is cleared and
        /// networking parked even when Dispose throws.
        /// </summary>
        private void debugNetworkingStop()
        {
            try
            {
                networkSession.Dispose();
                networkSession = null;
                stateNetworking = NetworkingState.idleState;
                networkMode = NetworkMode.idle;
            }
            catch (Exception e)
            {
            }

            networkSession = null;
            stateNetworking = NetworkingState.idleState;
            networkMode = NetworkMode.idle;
        }

        /// <summary>
        /// update main
        /// </summary>
        private void updateMain()
        {
            // A trial player who accepted an invite is sent to the purchase flow once the Guide
            // closes, and the flag is cleared so this happens only once.
            if (isRespondingToInvite)
            {
                if (Guide.IsVisible == false)
                {
                    isRespondingToInvite = false;
                    buyGame();
                }

            }
            if (Guide.IsVisible == false)
            {
                // Back shows the exit upsell popup in the trial version and quits at once in the
                // full version.
                if (gamepadCurrent.Buttons.Back == ButtonState.Pressed)
                {
                    if (gamepadPrevious.Buttons.Back == ButtonState.Released)
                    {
                        if (Guide.IsTrialMode)
                        {                     
                            popupStart(popupTextureExitTrial);        
                            stateApp = AppState.exitState;
                        }
                        else
                        {
                             Exit();
                        }
                    }
                }
            }

            if (Guide.IsVisible == false && Guide.IsTrialMode)
            {
                if (gamepadCurrent.Buttons.X == ButtonState.Pressed)
                {
                    if (gamepadPrevious.Buttons.X == ButtonState.Released)
                    {
                        buyGame();
                    }
                }
            }

            // B posts the best score as a message to friends, only in the full version and only
            // once a score exists.
            if (Guide.IsTrialMode == false)
            {
                if (gamepadCurrent.Buttons.B == ButtonState.Pressed)
                {
                    if (gamepadPrevious.Buttons.B == ButtonState.Released)
                    {
                        if (scoreHigh > 0)
                        {
                            sendBrag(BragMode.highScore, scoreHigh);
                        }
                    }
                }
            }

            // Left Stick Up
            if (Guide.IsVisible == false)
            {
                // Stick moves must cross 0.5 from the rest side, so a held stick moves the
                // selection once; the D-pad is edge-triggered the same way. Up decrements the
                // selection and down increments it.
                if (gamepadCurrent.ThumbSticks.Left.Y > 0.5)
                {
                    if (gamepadPrevious.ThumbSticks.Left.Y < 0.5)
                    {
                        soundMenuSelectEffect.Play();
                        stateMenu--;
                    }
                }
            }

            // Left Stick Down
            if (Guide.IsVisible == false)
            {
                if (gamepadCurrent.ThumbSticks.Left.Y < -0.5)
                {
                    if (gamepadPrevious.ThumbSticks.Left.Y > -0.5)
                    {
                        soundMenuSelectEffect.Play();
                        stateMenu++;
                    }

                }
            }

            // Dpad Up
            if (Guide.IsVisible == false)
            {
                if (gamepadCurrent.DPad.Up == ButtonState.Pressed)
                {
                    if (gamepadPrevious.DPad.Up == ButtonState.Released)
                    {
                        soundMenuSelectEffect.Play();
                        stateMenu--;
                    }
                }
            }

            // Dpad Down
            if (Guide.IsVisible == false)
            {
                if (gamepadCurrent.DPad.Down == ButtonState.Pressed)
                {
                    if (gamepadPrevious.DPad.Down == ButtonState.Released)
                    {
                        soundMenuSelectEffect.Play();
                        stateMenu++;
                    }
                }
            }

            // Clamping runs before the A check so the switch below never sees an out-of-range
            // value.
            normalizeMenuState();

            if (gamepadCurrent.Buttons.A == ButtonState.Pressed)
            {
                if (gamepadPrevious.Buttons.A == ButtonState.Released)
                {
                    // A only changes stateApp; each target screen's own default state starts its
                    // popup on the next Update.
                    switch (stateMenu)
                    {
                        case MainMenuSelectionState.ifA_compare:
                            stateApp = AppState.compareState;
                            break;
                        case MainMenuSelectionState.ifA_test:
                            stateApp = AppState.testState;
                            break;
                        case MainMenuSelectionState.ifA_about:
                            stateApp = AppState.aboutState;
                            break;
                    }
                }
            }
        }

        // normalize stateMenu
        private void normalizeMenuState()
        {
            // Clamps rather than wraps: moving up from the first entry stays on ifA_test and
            // moving down from the last stays on ifA_about.
            if (stateMenu < 0)
            {
                stateMenu = MainMenuSelectionState.ifA_test;
            }

            if ((int)stateMenu > MainMenuSelectionMax-1)
            {
                stateMenu = MainMenuSelectionState.ifA_about;
            }
        }

        /// <summary>
        /// update storage
        /// </summary>
        private void updateStorage()
        {
            // Storage flow: wait for a gamer signed in to Live with purchase privilege, showing a
            // sign-in popup until one appears; open the device selector; on a completed load go to
            // the main menu, and if no device was chosen show an explanation popup that can retry.
            // Back on either popup quits, through the trial upsell in trial mode.
            switch (stateStorage)
            {
                case StorageState.defaultState:
                    stateStorage = StorageState.aGetSignIn;
                    break;

                case StorageState.aGetSignIn:
                    // Without a suitable gamer the sign-in popup is shown, but only once the Guide
                    // is no longer covering the screen.
                    gamer = Gamer.SignedInGamers[controllingPlayer];

                    if (gamer != null && gamer.Privileges.AllowPurchaseContent && gamer.IsSignedInToLive)
                    {
                        stateStorage = StorageState.cGetStorage;
                        makeFriendsList();
                        makePresence();
                    }
                    else
                    {
                        if (Guide.IsVisible == false)
                        {
                            popupStart(popupTextureSignIn);
                            stateStorage = StorageState.bSignInWait;
                        }
                    }

                    break;

                case StorageState.bSignInWait:
                    if (Guide.IsVisible == false)
                    {
                        if (gamepadCurrent.Buttons.A == ButtonState.Pressed)
                        {
                            if (gamepadPrevious.Buttons.A == ButtonState.Released)
                            {
                                Guide.ShowSignIn(1, true);
                            }

                        }
                    }

                    // Back is accepted even while the Guide is open, unlike A.
                    if (gamepadCurrent.Buttons.Back == ButtonState.Pressed)
                    {
                        if (gamepadPrevious.Buttons.Back == ButtonState.Released)
                        {
                            if (Guide.IsTrialMode)
                            {
                                popupStart(popupTextureExitTrial);
                                stateApp = AppState.exitState;
                                exitMode = ExitMode.signin;
                            }
                            else
                            {
                                Exit();
                            }
                        }
                    }

                    // Sign-in is polled every Update, so signing in through the Guide moves on
                    // without another button press.
                    gamer = Gamer.SignedInGamers[controllingPlayer];

                    if (gamer == null || gamer.Privileges.AllowPurchaseContent == false || gamer.IsSignedInToLive == false)
                    {

                    }
                    else
                    {
                        makeFriendsList();
                        popupEnd();
                        makePresence();
                        stateStorage = StorageState.cGetStorage;
                    }
                    break;

                // Waiting for the Guide to close matters because requestStorage does nothing while
                // it is visible.
                case StorageState.cGetStorage:
                    if (Guide.IsVisible == false)
                    {
                        requestStorage(StorageRequestMode.startup);
                        stateStorage = StorageState.dStorageWait;
                    }
                    break;

                case StorageState.dStorageWait:
                    // storageMode becomes loadCompleted in DoLoadGame, reached through
                    // handleAnyPendingStorageRequests once the selector returns; educateUser means
                    // the selector returned no connected device.
                    if (storageMode == StorageRequestMode.loadCompleted)
                    {
                        if (device != null && device.IsConnected)
                        {
                            stateStorage = StorageState.defaultState;
                            storageMode = StorageRequestMode.nothing;
                            switchToMain();     
                        }
                        else
                        {
                            // A completed load without a connected device sends the game to the
                            // error screen.
                            stateApp = AppState.errorState;
                        }
                    }

                    if (storageMode == StorageRequestMode.educateUser)
                    {
                        stateStorage = StorageState.eEducation;
                        popupStart(popupTextureDevice);
                    }
                    break;

                case StorageState.eEducation:
                    if (Guide.IsVisible == false)
                    {
                        if (gamepadCurrent.Buttons.A == ButtonState.Pressed)
                        {
                            if (gamepadPrevious.Buttons.A == ButtonState.Released)
                            {
                                gamer = Gamer.SignedInGamers[controllingPlayer];

                                // If the sign-in was lost meanwhile, the flow restarts from the
                                // sign-in check; the break leaves the switch, so the Back and
                                // completion checks below are skipped this Update.
                                if (gamer == null || gamer.Privileges.AllowPurchaseContent == false || gamer.IsSignedInToLive == false)
                                {
                                    stateStorage = StorageState.defaultState;
                                    break;
                                }
                                else
                                {
                                    requestStorage(StorageRequestMode.startup);
                                }
                            }
                        }
                    }

                    if (gamepadCurrent.Buttons.Back == ButtonState.Pressed)
                    {
                        if (gamepadPrevious.Buttons.Back == ButtonState.Released)
                        {
                            if (Guide.IsTrialMode)
                            {
                                popupStart(popupTextureExitTrial);
                                stateApp = AppState.exitState;
                                exitMode = ExitMode.storage;
                            }
                            else
                            {
                                Exit();
                            }
                        }
                    }



                    // Retries started from the explanation popup complete here; popupEnd closes
                    // that popup as the main menu appears.
                    if (storageMode == StorageRequestMode.loadCompleted)
                    {
                        if (device != null && device.IsConnected)
                        {
                            stateStorage = StorageState.defaultState;
                            storageMode = StorageRequestMode.nothing;
                            exitMode = ExitMode.normal;
                            switchToMain();
                            popupEnd();
                        }
                        else
                        {
                            stateApp = AppState.errorState;
                        }
                    }
                    break;



                case StorageState.fState:
                    break;

                case StorageState.gState:
                    break;
            }
        }
        /// <summary>
        /// Sets the controlling gamer's presence mode from the numeric value 58 cast to
        /// GamerPresenceMode; both callers reach it only after confirming the gamer is signed in to
        /// Live.
        /// </summary>
        private void makePresence()
        {
            Gamer.SignedInGamers[controllingPlayer].Presence.PresenceMode = (GamerPresenceMode)58;
        }

        /// <summary>
        /// Popup ending
        /// </summary>
        private void popupEnd()
        {
            // Plays the closing sound and starts the slide-down that updatePopup animates and
            // drawPopup shows until finishedMode.
            soundPopupEndEffect.Play();
            popupMode = PopupMode.popDown;
        }

        /// <summary>
        /// Popup starting
        /// </summary>
        /// <param name="t"></param>
        private void popupStart(Texture2D t)
        {
            // Replaces the shared popup texture and restarts the tween from setup; since only one
            // popup exists, a new one cuts off any popup still showing.
            soundPopupStartEffect.Play();
            popupTexture = t;
            popupMode = PopupMode.setup;
        }

        /// <summary>
        /// update test
        /// </summary>
        private void updateTest(GameTime gameTime)
        {

            // Test flow: instructions popup, then a worker writes the payload (bTestBeginSave), a
            // second worker reads it back three times (cBeginLoad), the elapsed time becomes the
            // score (eEndTesting), and the results popup waits for input. The workers advance
            // stateTest themselves and this method sees it on later Updates; while a worker runs
            // the state is dTestingInProgress, which has no case here.
            switch (stateTest)
            {

                case TestState.defaultState:
                    stateResults = ResultState.defaultState;
                    stateTest = TestState.aInstructions;
                    popupStart(popupTextureTestInstructions);
                    break;

                case TestState.aInstructions:

                    // Input waits for the popup to finish sliding in.
                    if (popupMode == PopupMode.waitInput)
                    {
                        {
                            if (gamepadCurrent.Buttons.A == ButtonState.Pressed)
                            {
                                if (gamepadPrevious.Buttons.A == ButtonState.Released)
                                {
                                    // The loop sound started here is stopped by updateDataAnim
                                    // once the animation has slowed after the test.
                                    stateTest = TestState.bTestBeginSave;
                                    soundDataTestStartupEffect.Play();
                                    soundDataTestLoopInstance.Play();
                                    popupEnd();
                                }
                            }
                        }
                    }

                    if (popupMode == PopupMode.waitInput)
                    {
                        if (gamepadCurrent.Buttons.B == ButtonState.Pressed)
                        {
                            if (gamepadPrevious.Buttons.B == ButtonState.Released)
                            {
                                stateApp = AppState.mainState;
                                stateTest = TestState.defaultState;
                                popupEnd();
                            }
                        }
                    }

                    break;

                case TestState.bTestBeginSave:
                    // The state moves to in-progress before the thread starts, so this case cannot
                    // start a second writer on the next Update.
                    stateTest = TestState.dTestingInProgress;
                    testDataSetupThread = new Thread(testThreadedSave);
                    testDataSetupThread.Start();
                    break;

                case TestState.cBeginLoad:
                    stateTest = TestState.dTestingInProgress;
                    // TimeStart is read as the load phase begins, so only the reads are timed,
                    // measured in whole Updates of game time.
                    TimeStart = gameTime.TotalGameTime;
                    testDataThread = new Thread(testThreadedLoad);
                    testDataThread.Start();
                    break;

                case TestState.eEndTesting:
                    TimeEnd =               gameTime.TotalGameTime;
                    // Uses the Seconds and Milliseconds parts of the elapsed span, and divides by
                    // 3 because three loads ran; for example 2 seconds and 400 milliseconds give
                    // 2400 and a score of 800.
                    TimeResult =            (TimeEnd - TimeStart).Seconds * 1000 + (TimeEnd - TimeStart).Milliseconds;
                    scoreCurrent =          (int)(TimeResult / 3);
                    stateTest = TestState.fResults;

                    // Both branches record the result the same way and differ only in the popup
                    // shown.
                    if (Guide.IsTrialMode == true)
                    {
                        handleTestResults(scoreCurrent);
                        popupStart(popupTextureResultsTrial);
                    }

                    if (Guide.IsTrialMode == false)
                    {
                        handleTestResults(scoreCurrent);
                        popupStart(popupTextureResults);
                    }
                    break;

                case TestState.fResults:

                    {
                        if (gamepadCurrent.Buttons.A == ButtonState.Pressed)
                        {
                            if (gamepadPrevious.Buttons.A == ButtonState.Released)
                            {
                                stateApp = AppState.mainState;
                                stateTest = TestState.defaultState;
                                popupEnd();
                            }
                        }
                    }

                    // B sends the result as a message to friends in the full version, X opens the
                    // purchase flow in trial, and Y jumps to the rankings in either.
                    if (Guide.IsTrialMode == false)
                    {
                        if (gamepadCurrent.Buttons.B == ButtonState.Pressed)
                        {
                            if (gamepadPrevious.Buttons.B == ButtonState.Released)
                            {
                                sendBrag(BragMode.testResult, scoreCurrent);
                            }
                        }
                    }

                    if (Guide.IsTrialMode == true)
                    {
                        if (gamepadCurrent.Buttons.X == ButtonState.Pressed)
                        {
                            if (gamepadPrevious.Buttons.X == ButtonState.Released)
                            {
                                popupEnd();
                                stateApp = AppState.mainState;
                                stateTest = TestState.defaultState;
                                buyGame();
                            }
                        }
                    }

                    if (gamepadCurrent.Buttons.Y == ButtonState.Pressed)
                    {
                        if (gamepadPrevious.Buttons.Y == ButtonState.Released)
                        {
                            stateApp = AppState.compareState;
                            stateTest = TestState.defaultState;
                            popupEnd();
                        }
                    }


                    break;

            }

        }


        /// <summary>
        /// Send brag out to the world.
        /// </summary>
        private void sendBrag(BragMode bm, int s)
        {
            // Builds the brag text from the mode and score and opens the compose-message Guide
            // addressed to the player's friends. Any failure, such as having no signed-in gamer,
            // is swallowed and nothing is shown; for a test result that is not positive the
            // default text stays.
            try
            {
                BragString = "Device Hero is the best game!";
                gamer = Gamer.SignedInGamers[controllingPlayer];
                friendCollectionBrags = gamer.GetFriends();

                // Nothing is sent only when communication is Blocked; friends-only settings still
                // pass this check.
                if (gamer.Privileges.AllowCommunication != GamerPrivilegeSetting.Blocked)
                {
                    switch (bm)
                    {
                        case BragMode.testResult:
                            if (s != -1)
                            {                                
                                if (s > 0)
                                {
                                    BragString = "Device Hero clocked my device at " + s + " milliseconds\n\nTest your hardware with Device Hero";
                                }
                            }
                            break;

                        case BragMode.highScore:
                            if (s != -1)
                            {
                                BragString = "My best performance test is " + s + " milliseconds\n\nTest your hardware with Device Hero";
                            }
                            else
                            {
                                BragString = "I haven't tested my hardware yet, but I'm already hitting the brag button, lol\n\nTest your hardware with Device Hero";
                            }
                            break;

                        case BragMode.rankings:

                            BragString = "My Device Hero ranking is " + s + "!";
                            break;
                    }




                    Guide.ShowComposeMessage(controllingPlayer, BragString, friendCollectionBrags);
                }
            }
            catch (Exception e)
            {
            }
        }




        /// <summary>
        /// Chooses 1 or 3 with equal chance; Next(2) yields only 0 or 1, so every call replaces the
        /// starting value 2.
        /// </summary>
        private void makeAnalyticalRandomPreset()
        {
            int forceSetting = MyRandom.Next(2);
            if (forceSetting == 0)
            {
                analyticsMySetting = 1;
            }
            if (forceSetting == 1)
            {
                analyticsMySetting = 3;
            }
        }

        private void makeAnalyticalEntry()
        {
            analyticsMyVote = analyticsMySetting;
        }


        /// <summary>
        /// Builds the display strings for both scores, showing 'none' for 0 or -1, and right-aligns
        /// the high score so its text ends at (337, 137).
        /// </summary>
        public void updateScoreStrings()
        {
            if (scoreHigh > 0)
            {
                scoreHighString = scoreHigh.ToString() + " ms";
            }
            else
            {
                scoreHighString = "none";
            }

            if (scoreCurrent > 0)
            {
                scoreCurrentString = scoreCurrent.ToString() + " ms";
                // Trial builds hide leading digits of the current result: 1 to 3 digits lose the
                // first character, 4 or 5 digits the first two. For example 347 shows as '?47 ms'
                // and 1234 as '??34 ms'; longer numbers are left whole.
                if (Guide.IsTrialMode)
                {
                    int charCount = scoreCurrent.ToString().Length;
                    switch (charCount)
                    {
                        case 1:
                            scoreCurrentString = "?" + scoreCurrentString.Substring(1);
                            break;
                        case 2:
                            scoreCurrentString = "?" + scoreCurrentString.Substring(1);
                            break;
                        case 3:
                            scoreCurrentString = "?" + scoreCurrentString.Substring(1);
                            break;
                        case 4:
                            scoreCurrentString = "??" + scoreCurrentString.Substring(2);
                            break;
                        case 5:
                            scoreCurrentString = "??" + scoreCurrentString.Substring(2);
                            break;
                    }
                }
            }
            else
            {
                scoreCurrentString = "none";
            }


            highscoreVector = new Vector2(337 - (int)fontHighscore.MeasureString(scoreHighString).X, 137 - (int)fontHighscore.MeasureString(scoreHighString).Y);
        }

        /// <summary>
        /// Records a test result and decides whether it is a new best. Lower is better, so a
        /// positive result below the stored best, or any positive result when none is stored (-1),
        /// becomes scoreHigh, goes into the dictionary under the player's gamertag and starts a
        /// save. Strings are refreshed in every branch.
        /// </summary>
        public void handleTestResults(int results)
        {

            if (results > 0)
            {
                scoreCurrent = results;
                stateResults = ResultState.newScore;
            }

            if (scoreCurrent < scoreHigh && scoreCurrent > 0)
            {

                scoreHigh = scoreCurrent;
                stateResults = ResultState.newHighscore;
                scoreMakeLocalHighscore();
                saveGameThreaded();

                updateScoreStrings();
            }
            else if (scoreHigh == -1 && scoreCurrent > 0)
            {
                scoreHigh = scoreCurrent;
                stateResults = ResultState.newHighscore;
                scoreMakeLocalHighscore();
                saveGameThreaded();

                updateScoreStrings();
            }
            else
            {
                updateScoreStrings();
            }
        }
        /// <summary>
        /// Puts scoreHigh into the shared dictionary under the current gamertag and trims it;
        /// nothing happens without a gamer or a positive best score.
        /// </summary>
        public void scoreMakeLocalHighscore()
        {
            if (gamer != null && scoreHigh != -1 && scoreHigh > 0)
            {            
                myHighscore = new Highscore(gamer.Gamertag, scoreHigh);
                scoresAddLocalToDictionary(myHighscore);
                scoresTrimDictionary();
            }
        }

        /// <summary>
        /// Drains every queued packet for the first local gamer and parses those from remote
        /// senders; an exception ends the drain for this Update and leaves the remaining packets
        /// for later.
        /// </summary>
        protected void ProcessIncomingData()
        {
            try
            {
                if (gamer != null)
                {
                    localGamer = networkSession.LocalGamers[0];
                    while (localGamer.IsDataAvailable)
                    {
                        senderForProcessing = null;
                        localGamer.ReceiveData(packetReader, out senderForProcessing);

                        if (!senderForProcessing.IsLocal)
                        {
                            receiveIncomingHighscore(senderForProcessing);
                        }
                    }
                    
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Parses one score packet. Each record is a two-digit name length plus 10, a two-digit
        /// score length plus 20, the name, then the score digits; a leading pair below 10 ends the
        /// list. For example '1323ABC512' gives name length 3, score length 3, name 'ABC' and score
        /// 512, and the next record starts 10 characters on. At most 50 records are read.
        /// </summary>
        private void receiveIncomingHighscore(NetworkGamer sender)
        {           
            try
            {
                if (sender.IsLocal == false)
                {          
                    incomingName = "";
                    incomingNameLength = 0;
                    incomingScore = 0;
                    incomingScoreLength = 0;
                    incomingIndexPosition = 0;
                    incomingTestEOF = 0;

                    incomingNetString = packetReader.ReadString();

                    for (int i = 0; i < 50; i++)
                    {
                        // Terminator check: the sender appends '0' and one random digit, so the
                        // pair reads 0 to 9 and minus 10 is negative.
                        incomingTestEOF = Convert.ToInt16(incomingNetString.Substring(incomingIndexPosition, 2))-10;
                        if (incomingTestEOF < 0)
                        {
                            break;
                        }
                    
                        incomingNameLength = Convert.ToInt16(incomingNetString.Substring(incomingIndexPosition, 2))-10;
                        incomingScoreLength = Convert.ToInt16(incomingNetString.Substring(incomingIndexPosition + 2, 2)) - 20;
                        // Convert.ToInt16 throws on scores above 32767 or on non-digit text; the
                        // catch below then drops this record and the rest of the packet, while
                        // records already added stay.
                        incomingScore = Convert.ToInt16(incomingNetString.Substring(incomingIndexPosition + 4  + incomingNameLength, incomingScoreLength));
                        incomingName = incomingNetString.Substring(incomingIndexPosition + 4, incomingNameLength);
                        // A name over 15 characters ends parsing of the whole packet, not just
                        // that record.
                        if (incomingNameLength > 15)
                        {
                            return;
                        }
                        tempHighscore = new Highscore(incomingName, incomingScore);
                        scoresAddHighscoreToDictionary(tempHighscore);
                        // Advances past the four length digits, the name and the score.
                        incomingIndexPosition = incomingIndexPosition + incomingNameLength + incomingScoreLength + 4;

                    }
                }
            }
            catch (Exception e)
            {
            }
        }








        /// <summary>
        /// Drops the session and rests for 180 Updates (30 * 6), after which updateNetworking
        /// searches again; unlike networkingReset it sets no start-up delay.
        /// </summary>
        private void networkingPerformRest()
        {
            if (networkSession != null)
            {
                try
                {
                    networkSession.Dispose();
                }
                catch (Exception e)
                {
                }
            }

            networkSession = null;
            async_result = null;
            stateNetworking = NetworkingState.restingState;
            networkMode = NetworkMode.restingNetwork;
            networkingRestingLimit = 30 * 6;
        }

        /// <summary>
        /// Full restart of networking: disposes the session, discards any pending async handle
        /// without completing it, and returns to defaultState after a 60-Update delay.
        /// </summary>
        private void networkingReset()
        {
            if (networkSession != null)
            {
                try
                {
                    networkSession.Dispose();
                }
                catch (Exception e)
                {
                }
            }

            if (async_result != null)
            {
                try
                {
                    switch (networkMode)
                    {
                        case NetworkMode.findNetwork:
                            break;
                        case NetworkMode.createNetwork:
                            break;
                        case NetworkMode.joinNetwork:
                            break;
                    }
                }
                catch (Exception e)
                {
                }
            }

            networkingDelay = 60;
            async_result = null;
            networkSession = null;
            stateNetworking = NetworkingState.defaultState;
            networkMode = NetworkMode.defaultMode;
        }


        /// <summary>
        /// update comparison
        /// </summary>
        private void updateCompare(GameTime gameTime)
        {

           
            // Rankings flow: trim the dictionary, show the trial or full popup, then in the full
            // version let the player scroll and send invites. The A/B block after the switch runs
            // in every compare state, so A or B always returns to the main menu; in trial, A
            // therefore starts the purchase and leaves the screen on the same press.
            switch (stateCompare)
            {
                case CompareState.defaultState:

                    // Trimming caps the dictionary at 50 entries before scoresMakeDisplayList
                    // copies it on each draw.
                    scoresTrimDictionary();

                    if (Guide.IsTrialMode)
                    {
                        stateCompare = CompareState.trialState;
                        popupStart(popupTextureCompareTrial);
                    }
                    else
                    {
                        stateCompare = CompareState.aGettingGlobalList;
                        popupStart(popupTextureCompare);
                    }
                    break;

                case CompareState.trialState:
                    if (gamepadCurrent.Buttons.A == ButtonState.Pressed)
                    {
                        if (gamepadPrevious.Buttons.A == ButtonState.Released)
                        {
                            buyGame();
                            popupEnd();
                        }
                    }

                    if (gamepadCurrent.Buttons.B == ButtonState.Pressed)
                    {
                        if (gamepadPrevious.Buttons.B == ButtonState.Released)
                        {
                            stateApp = AppState.mainState;
                            stateCompare = CompareState.defaultState;
                            popupEnd();
                        }
                    }
                    break;

                // No list is fetched here; this state passes straight to the display state on the
                // next Update.
                case CompareState.aGettingGlobalList:
                    stateCompare = CompareState.bGeneralLeadersDisplay;
                    break;

                case CompareState.bGeneralLeadersDisplay:

                    
                    {
                        if (gamepadCurrent.Buttons.Y == ButtonState.Pressed)
                        {
                            if (gamepadPrevious.Buttons.Y == ButtonState.Released)
                            {
                                sendInvite();
                            }
                        }

                        // Scrolling is not edge-triggered: it moves one row per Update while the
                        // stick is held, limited to count minus 13, so with 20 entries the first
                        // visible row ranges from 0 to 7.
                        if (gamepadCurrent.ThumbSticks.Left.Y < -0.5)
                        {
                            if (listHighscores.Count() > listHighscoresDrawMax)
                            {
                                listHighscoresDrawIndex++;
                                if (listHighscoresDrawIndex > listHighscores.Count() - listHighscoresDrawMax)
                                {
                                    listHighscoresDrawIndex = listHighscores.Count() - listHighscoresDrawMax;
                                }
                            }
                        }

                        {
                            if (gamepadCurrent.ThumbSticks.Left.Y > 0.5)
                            {
                                listHighscoresDrawIndex--;
                                if (listHighscoresDrawIndex < 0)
                                {
                                    listHighscoresDrawIndex = 0;
                                }
                            }

                        }
                    }
                    break;

                case CompareState.cFriendsLeadersDisplay:
                    break;
            }

            
            {
                if (gamepadCurrent.Buttons.A == ButtonState.Pressed)
                {
                    if (gamepadPrevious.Buttons.A == ButtonState.Released)
                    {
                        stateApp = AppState.mainState;
                        stateCompare = CompareState.defaultState;
                        popupEnd();
                    }
                }

                {
                    if (gamepadCurrent.Buttons.B == ButtonState.Pressed)
                    {
                        if (gamepadPrevious.Buttons.B == ButtonState.Released)
                        {
                            stateApp = AppState.mainState;
                            stateCompare = CompareState.defaultState;
                            popupEnd();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the Guide's game-invite screen for the player's friends; any failure is swallowed.
        /// </summary>
        private void sendInvite()
        {
            try
            {
                gamer = Gamer.SignedInGamers[controllingPlayer];
                friendCollectionForInvite = gamer.GetFriends();

                { 
                    Guide.ShowGameInvite(controllingPlayer, friendCollectionForInvite);
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Network Update
        /// </summary>
        private void updateNetworking()
        {         
            // Networking cycle, run only for a gamer signed in to Live with online-session
            // privilege: after any delay, verify sign-in, search System Link sessions, join a
            // random untried one or create one, exchange scores while working, then rest and
            // repeat. Any exception resets the cycle with a 60-Update delay.
            if (gamer != null)
            {
                if (gamer.IsSignedInToLive)
                {
                    if (gamer.Privileges.AllowOnlineSessions)
                    {
                        if (networkingDelay <= 0)
                        {
                            try
                            {
                                switch (stateNetworking)
                                {
                                    case NetworkingState.restingState:

                                        // Rests for networkingRestingLimit Updates (180 after
                                        // networkingPerformRest); the counter is cleared when it
                                        // runs out.
                                        networkingRestingCurrent++;
                                        if (networkingRestingCurrent >= networkingRestingLimit)
                                        {
                                            networkingRestingCurrent = 0;
                                            async_result = null;
                                            networkSession = null;
                                            stateNetworking = NetworkingState.defaultState;
                                            networkMode = NetworkMode.defaultMode;
                                        }

                                        break;

                                    case NetworkingState.defaultState:
                                        stateNetworking = NetworkingState.verifyCredentials;
                                        break;

                                    case NetworkingState.verifyCredentials:
                                        // With nobody signed in, the sign-in Guide is shown and
                                        // the check repeats on later Updates.
                                        if (SignedInGamer.SignedInGamers.Count() < 1)
                                        {
                                            if (Guide.IsVisible == false)
                                            {
                                                Guide.ShowSignIn(1, true);
                                            }
                                        }
                                        else if (Guide.IsVisible == false)
                                        {
                                            stateNetworking = NetworkingState.setupState;
                                            networkMode = NetworkMode.startNetwork;
                                        }

                                        break;

                                    case NetworkingState.setupState:

                                        // A new search starts only with no session and nothing
                                        // pending; the block below then completes whichever
                                        // operation networkMode names.
                                        if (networkSession == null && async_result == null)
                                        {
                                            switch (networkMode)
                                            {
                                                case NetworkMode.startNetwork:
                                                    // Searches System Link sessions for one local gamer,
                                                    // with no property filter.
                                                    async_result = NetworkSession.BeginFind(NetworkSessionType.SystemLink, 1, null, null, null);
                                                    networkMode = NetworkMode.findNetwork;
                                                    break;
                                            }
                                        }

                                        if (async_result != null)
                                        {
                                            if (async_result.IsCompleted)
                                            {
                                                if (networkSession == null)
                                                {
                                                    switch (networkMode)
                                                    {
                                                        case NetworkMode.startNetwork:
                                                            async_result = null;
                                                            networkingDelay = 60;
                                                            break;


                                                        case NetworkMode.findNetwork:
                                                           
                                                            AvailableNetworkSessionCollection availableSessions =
                                                                NetworkSession.EndFind(async_result);
                                                            async_result = null;
                                                            ansList.Clear();

                                                            if (availableSessions.Count != 0)
                                                            {
                                                                Trace.WriteLine(String.Format("Found {0} potential network sessions.", availableSessions.Count));
                                                              
                                                                foreach (AvailableNetworkSession s in availableSessions)
                                                                {
                                                                    // A session qualifies with at least one open public
                                                                    // slot and a host not tried since this console last
                                                                    // created a session.
                                                                    if (s.OpenPublicGamerSlots >= 1 && !previousSessionHostsList.Contains(s.HostGamertag))
                                                                        ansList.Add(s);
                                                                }
                                                            }

                                                            if (ansList.Count > 0)
                                                            {
                                                                randomANS = null;
                                                                // Picks one qualifying session at random and records
                                                                // its host before joining, so a later search will
                                                                // not pick that host again.
                                                                randomANS = ansList[MyRandom.Next(ansList.Count)];
                                                                previousSessionHostsList.Add(randomANS.HostGamertag);

                                                                async_result = NetworkSession.BeginJoin(randomANS, null, null);
                                                                
                                                                networkMode = NetworkMode.joinNetwork;
                                                            }
                                                            else
                                                            {
                                                                // With nothing to join, hosts a session for one
                                                                // local and up to 31 total gamers and clears the
                                                                // tried list so every host is eligible again.
                                                                async_result = NetworkSession.BeginCreate(NetworkSessionType.SystemLink, 1, 31, null, null);
                                                                networkMode = NetworkMode.createNetwork;
                                                                previousSessionHostsList.Clear();
                                                            }
                                                            break;

                                                        case NetworkMode.joinNetwork:
                                                            networkSession = NetworkSession.EndJoin(async_result);
                                                            // A joined session lasts 180 Updates per remote
                                                            // gamer present at join time, e.g. 540 with three; a
                                                            // created one gets a flat 1800, and GamerJoined adds
                                                            // 120 per arrival while this console is host.
                                                            networkingTimeLimit = networkSession.RemoteGamers.Count * 3 * 60;
                                                            networkMakeSessionProperties();
                                                            async_result = null;
                                                          
                                                            
                                                            stateNetworking = NetworkingState.workingState;
                                                            networkMode = NetworkMode.workingNetwork;
                                                           
                                                            // Events are wired only after the field is assigned,
                                                            // because WireUpEvents subscribes to networkSession.
                                                            WireUpEvents();

                                                            networkingBundlesExpected = networkSession.RemoteGamers.Count;

                                                            break;

                                                        case NetworkMode.createNetwork:
                                                            networkingTimeLimit = 30 * 60;
                                                            networkSession = NetworkSession.EndCreate(async_result);
                                                            networkMakeSessionProperties();
                                                            async_result = null;

                                                            stateNetworking = NetworkingState.workingState;
                                                            networkMode = NetworkMode.workingNetwork;                                         
                                                       
                                                            WireUpEvents();
                                                            break;
                                                    }
                                                }

                                            }
                                        }
                                        break;

                                    case NetworkingState.workingState:
                                  
                                        // When the time limit is reached the session is dropped
                                        // for a rest, the merged dictionary is trimmed and a save
                                        // is requested for handleAnyGameSaveRequests.
                                        ProcessIncomingData();
                                        networkingTimeCurrent++;
                                        if (networkingTimeCurrent >= networkingTimeLimit)
                                        {
                                            networkingTimeCurrent = 0;
                                            networkingPerformRest();

                                            scoresTrimDictionary();
                                            bGameShouldSave = true;
                                        }
                                        break;                           
                                }
                            }
                            catch (Exception e)
                            {
                                // Any failure, for example an End call throwing because a join or
                                // create failed, restarts networking after its delay.
                                networkingReset();
                            }
                        }
                        else
                        {
                            // The delay counts down only while the sign-in and privilege checks
                            // above pass.
                            networkingDelay--;
                        }
                    }
                }
            }
        }
      
        /// <summary>
        /// Lets a session continue when its host leaves and lets others join while it runs.
        /// </summary>
        private void networkMakeSessionProperties()
        {
            networkSession.AllowHostMigration = true;
            networkSession.AllowJoinInProgress = true;
        }

        /// <summary>
        /// update results
        /// </summary>
        private void updateResults()
        {
            // Returns to the main menu on an A press.
            if (gamepadCurrent.Buttons.A == ButtonState.Pressed)
            {
                if (gamepadPrevious.Buttons.A == ButtonState.Released)
                {
                    stateApp = AppState.mainState;
                }
            }
        }






        /// <summary>
        /// Subscribes to events on the current networkSession; it must be called once for each new
        /// session object, after the field is set.
        /// </summary>
        public void WireUpEvents()
        {
            networkSession.GamerJoined += GamerJoined;
            networkSession.GamerLeft += GamerLeft;
            networkSession.SessionEnded += SessionEndedEventHandler;
        }

        /// <summary>
        /// Runs when the player accepts an invite from the Guide, on any screen: the current
        /// session is disposed and replaced by the invited one, and trial players are flagged for
        /// the purchase flow. If joining throws, the exception is swallowed and networkSession
        /// stays null.
        /// </summary>
        void InviteAcceptedEventHandler(object sender, InviteAcceptedEventArgs e)
        {
            if (Guide.IsTrialMode)
            {
                isRespondingToInvite = true;
            }

            if (networkSession != null)
            {
                try
                {
                    networkSession.Dispose();
                }
                catch (Exception ex)
                {
                }
                networkSession = null;

            }

            try
            {
                networkSession = NetworkSession.JoinInvited(1);

                WireUpEvents();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Disposes and clears the session when it ends, so later code sees no session.
        /// </summary>
        private void SessionEndedEventHandler(object sender, NetworkSessionEndedEventArgs e)
        {
            if (networkSession != null)
            {
                try
                {
                    networkSession.Dispose();
                }
                catch (Exception ex)
                {
                }
                networkSession = null;
            }
        }

        /// <summary>
        /// The host extends the session by 120 Updates per arrival, and whenever a remote gamer
        /// joins, this console broadcasts its whole score list to the session.
        /// </summary>
        void GamerJoined(object sender, GamerJoinedEventArgs e)
        {
            if (networkSession != null && networkSession.IsHost)
            {
                networkingTimeLimit = networkingTimeLimit + 120;
            }

            if (!e.Gamer.IsLocal)
            {
                sendScoreList();
            }
        }

        /// <summary>
        /// Encodes every dictionary entry as name length + 10 and score length + 20 (two digits
        /// each), then name and score, and sends the string reliably to the whole session. For
        /// example name 'ABC' with score 512 becomes '1323ABC512'. The two-digit prefix holds only
        /// while 10 + name length stays below 100.
        /// </summary>
        private void sendScoreList()
        {
            localGamerForSendingScores = networkSession.LocalGamers[0];

            netStringForSendingScores = "";
            tempNameForSendingScores = "";
            tempNameLengthForSendingScores = 0;
            tempScoreForSendingScores = 0;
            tempScoreLengthForSendingScores = 0;

            for (int i = 0; i < dictionaryHighscores.Count; i++)
            {

                tempNameForSendingScores = dictionaryHighscores.ElementAt(i).Value.getOwner();
                tempNameLengthForSendingScores = 10 + tempNameForSendingScores.Length;
                tempScoreForSendingScores = dictionaryHighscores.ElementAt(i).Value.getScore();
                tempScoreLengthForSendingScores = 20 + tempScoreForSendingScores.ToString().Length;

                netStringForSendingScores = netStringForSendingScores + tempNameLengthForSendingScores.ToString()
                    + tempScoreLengthForSendingScores.ToString() + tempNameForSendingScores + tempScoreForSendingScores.ToString();

            }

            // The trailing '0' and random digit form the terminator the reader detects; nothing is
            // sent for an empty dictionary.
            if (dictionaryHighscores.Count > 0)
            {
                netStringForSendingScores = netStringForSendingScores + "0";
                netStringForSendingScores = netStringForSendingScores + MyRandom.Next(10).ToString();
                packetWriter.Write(netStringForSendingScores);
                localGamerForSendingScores.SendData(packetWriter, SendDataOptions.Reliable);
            }        
        }


        void GamerLeft(object sender, GamerLeftEventArgs e)
        {
        }






        /// <summary>
        /// update exit
        /// </summary>
        private void updateExit()
        {

            // Exit popup with two layouts. When exitMode is signin or storage the popup came from
            // the storage flow: Back quits, A (or X in trial) resets to the start screen and opens
            // the purchase flow, and B returns to the storage state with the popup it came from.
            // From the main menu, Back quits, A or X buys and returns to the menu, and B just
            // returns.
            if (exitMode != ExitMode.normal)
            {
                if (gamepadCurrent.Buttons.Back == ButtonState.Pressed)
                {
                    if (gamepadPrevious.Buttons.Back == ButtonState.Released)
                    {
                        Exit();
                    }
                }

                if (gamepadCurrent.Buttons.A == ButtonState.Pressed)
                {
                    if (gamepadPrevious.Buttons.A == ButtonState.Released)
                    {
                        popupEnd();
                        resetAll();
                        buyGame();
                    }
                }

                if (Guide.IsTrialMode)
                {
                    if (gamepadCurrent.Buttons.X == ButtonState.Pressed)
                    {
                        if (gamepadPrevious.Buttons.X == ButtonState.Released)
                        {
                            popupEnd();
                            resetAll();
                            buyGame();
                        }
                    }
                }

                if (gamepadCurrent.Buttons.B == ButtonState.Pressed)
                {
                    if (gamepadPrevious.Buttons.B == ButtonState.Released)
                    {
                        popupEnd();
                        stateApp = AppState.storageState;

                        switch (exitMode)
                        {
                            case ExitMode.signin:
                                popupStart(popupTextureSignIn);
                                break;

                            case ExitMode.storage:
                                popupStart(popupTextureDevice);
                                break;
                        }
                    }
                }
            }
            else
            {
                if (gamepadCurrent.Buttons.Back == ButtonState.Pressed)
                {
                    if (gamepadPrevious.Buttons.Back == ButtonState.Released)
                    {
                        Exit();
                    }
                }

                if (gamepadCurrent.Buttons.A == ButtonState.Pressed)
                {
                    if (gamepadPrevious.Buttons.A == ButtonState.Released)
                    {
                        popupEnd();
                        stateApp = AppState.mainState;
                        buyGame();
                    }
                }

                if (Guide.IsTrialMode)
                {
                    if (gamepadCurrent.Buttons.X == ButtonState.Pressed)
                    {
                        if (gamepadPrevious.Buttons.X == ButtonState.Released)
                        {
                            popupEnd();
                            stateApp = AppState.mainState;
                            buyGame();
                        }
                    }
                }

                if (gamepadCurrent.Buttons.B == ButtonState.Pressed)
                {
                    if (gamepadPrevious.Buttons.B == ButtonState.Released)
                    {
                        popupEnd();
                        stateApp = AppState.mainState;
                    }
                }
            }


        }

        /// <summary>
        /// update start
        /// </summary>
        private void updateStart()
        {

            // Polls all four pads for Start; the loop does not stop at a match, so if several pads
            // press Start in the same Update the highest index becomes controllingPlayer.
            for (PlayerIndex ix = PlayerIndex.One; ix <= PlayerIndex.Four; ix++)
            {

                if (GamePad.GetState(ix).Buttons.Start == ButtonState.Pressed)
                {
                    controllingPlayer = ix;

                    gamer = Gamer.SignedInGamers[controllingPlayer];

                    if (Guide.IsVisible == false)
                    {
                        // Offers sign-in at once if that pad has no gamer or one without purchase
                        // privilege; the storage flow re-checks and waits for a suitable sign-in.
                        if (gamer == null || gamer.Privileges.AllowPurchaseContent == false)
                        {
                            Guide.ShowSignIn(1, true);
                        }
                    }

                    // The analytics preset is re-rolled each time the start screen is left this
                    // way.
                    makeAnalyticalRandomPreset();
                    stateApp = AppState.storageState;
                }
            }
        }

        /// <summary>
        /// update upsell
        /// </summary>
        private void updateUpsell()
        {
            // Upsell: A opens the purchase flow; X, read straight from the pad without edge
            // detection, or the game becoming the full version returns to the menu.
            if (gamepadCurrent.Buttons.A == ButtonState.Pressed)
            {
                if (gamepadPrevious.Buttons.A == ButtonState.Released)
                {
                    buyGame();
                }
            }

            if (GamePad.GetState(controllingPlayer).Buttons.X == ButtonState.Pressed || Guide.IsTrialMode == false)
            {
                stateApp = AppState.mainState;
            }
        }
        /// <summary>
        /// Switch to main
        /// </summary>
        public void switchToMain()
        {
            // Leaves the storage flow for the main menu and clears storage and exit modes so a
            // later storage flow starts fresh.
            stateApp = AppState.mainState;
            stateStorage = StorageState.defaultState;
            storageMode = StorageRequestMode.nothing;
            exitMode = ExitMode.normal;
        }

        /// <summary>
        /// Shown when the player cannot buy. When the game becomes the full version the screen
        /// closes; when the player becomes able to buy, the marketplace opens once automatically,
        /// and afterwards, with the Guide closed, the screen leaves for the menu or, when exitMode
        /// is not normal, the start screen. A offers sign-in and B backs out.
        /// </summary>
        private void updateNoPower()
        {
            if (Guide.IsTrialMode == false)
            {
                popupEnd();
                // When this screen was reached from the storage flow, exitMode is not normal and
                // leaving restarts from the start screen, since that flow had not reached the
                // menu.
                if (exitMode != ExitMode.normal)
                {
                    resetAll();
                    return;
                }
                else
                {
                    stateApp = AppState.mainState;
                }
            }

            if (CanPlayerBuyGame(controllingPlayer) && Guide.IsVisible == false && bHasTriedToBuyFromNoPowerAlready == false)
            {
                buyGame();
                bHasTriedToBuyFromNoPowerAlready = true;
            }

            if (CanPlayerBuyGame(controllingPlayer) && Guide.IsVisible == false && bHasTriedToBuyFromNoPowerAlready == true)
            {
                if (exitMode != ExitMode.normal)
                {
                    resetAll();
                    return;
                }
                else
                {
                    stateApp = AppState.mainState;
                    popupEnd();
                }
            }

            if (Guide.IsVisible == false)
            {
                if (gamepadCurrent.Buttons.A == ButtonState.Pressed)
                {
                    if (gamepadPrevious.Buttons.A == ButtonState.Released)
                    {
                        Guide.ShowSignIn(1, true);
                    }
                }
            }

            if (gamepadCurrent.Buttons.B == ButtonState.Pressed)
            {
                if (gamepadPrevious.Buttons.B == ButtonState.Released)
                {
                    if (exitMode != ExitMode.normal)
                    {
                        resetAll();
                    }
                    else
                    {
                        popupEnd();
                        stateApp = AppState.mainState;
                    }
                }
            }
        }

        /// <summary>
        /// Purchase entry point. In the full version it first leaves for the menu, or resets when
        /// exitMode is not normal. Then a player able to buy gets the marketplace while the Guide
        /// is closed, and one who cannot is sent to the no-power screen with its popup.
        /// </summary>
        private void buyGame()
        {
            if (Guide.IsTrialMode == false)
            {          
                if (exitMode != ExitMode.normal)
                {
                    resetAll();
                    return;
                }
                else
                {
                    stateApp = AppState.mainState;
                }
            }

            if (CanPlayerBuyGame(controllingPlayer) && Guide.IsVisible == false)
            {
                Guide.ShowMarketplace(controllingPlayer);
            }
            else if (CanPlayerBuyGame(controllingPlayer) == false)
            {
                popupStart(popupTexturePurchasePower);
                bHasTriedToBuyFromNoPowerAlready = false;
                stateApp = AppState.noPowerState;
            }
        }

        /// <summary>
        /// True only for a gamer on that pad who is signed in to Live and may purchase content; it
        /// also overwrites the shared gamer field with that pad's gamer.
        /// </summary>
        public bool CanPlayerBuyGame(PlayerIndex player)
        {
            gamer = Gamer.SignedInGamers[player];

            if (gamer == null)
            {
                return false;
            }
            else if (!gamer.IsSignedInToLive)
            {
                return false;
            }
            else
            {
                return gamer.Privileges.AllowPurchaseContent;
            }
        }

        /// <summary>
        /// Checks if a controller has become disconnected
        /// </summary>
        private void checkIfControllerConnected()
        {
            // A disconnect of the controlling pad sends the game back to the start screen, where
            // any pad can take over.
            if (GamePad.GetState(controllingPlayer).IsConnected == false)
            {
                resetAll();
            }
        }

        /// <summary>
        /// Reset everything in the game
        /// </summary>
        private void resetAll()
        {
            // Returns to the start screen, clearing screen states, the storage device and pending
            // storage requests, restarting networking after its 60-Update delay, closing any
            // popup, stopping the test sound and resetting the animation speed. Scores,
            // ErrorNumber and the cached gamer are kept.
            device = null;

            stateApp = AppState.startState;
            stateCompare = CompareState.defaultState;
            stateMenu = MainMenuSelectionState.ifA_test;
            stateResults = ResultState.defaultState;
            stateStorage = StorageState.defaultState;
            stateTest = TestState.defaultState;

            // The flag is cleared without completing the pending selector call, so a later
            // requestStorage can start a new one.
            StorageRequested = false;
            async_result = null;
            storage_result = null;
            storageMode = StorageRequestMode.nothing;
            errorMode = ErrorMode.defaultState;

            networkingReset();


            popupEnd();

            if (soundDataTestLoopInstance.State == SoundState.Playing)
            {
                soundDataTestLoopInstance.Stop();
            }

            animIndexSpeed = 1.0f;
        }

        /// <summary>
        /// Draw
        /// </summary>
        /// <param name="gameTime">Game Time</param>
        protected override void Draw(GameTime gameTime)
        {
            // Draws the background, then the current screen's layers; SpriteBatch draws in call
            // order here, so the layer called last in each case ends up on top.
            GraphicsDevice.Clear(Color.CornflowerBlue);

            spriteBatch.Begin();
            spriteBatch.Draw(backgroundTexture, viewRect, Color.White);

            switch (stateApp)
            {
                case AppState.startState:
                    drawStart();
                    drawPopup();
                    break;

                case AppState.storageState:
                    drawPopup();
                    break;

                case AppState.mainState:
                    drawMain();
                    drawDataAnim();
                    drawPopup();
                    break;

                case AppState.exitState:
                    drawDataAnim();
                    drawPopup();
                    break;

                case AppState.upsellState:
                    drawUpsell();
                    drawDataAnim();
                    drawPopup();
                    break;

                case AppState.noPowerState:
                    drawDataAnim();
                    drawPopup();
                    break;

                case AppState.compareState:
                    // The display list is rebuilt from the dictionary on every draw of the
                    // rankings screen.
                    scoresMakeDisplayList();
                    drawCompare();
                    drawDataAnim();
                    break;

                case AppState.testState:
                    drawTest();
                    drawDataAnim();
                    break;

                case AppState.aboutState:
                    drawPopup();
                    drawDataAnim();
                    break;

                case AppState.errorState:
                    drawPopup();
                    drawDataAnim();
                    break;
            }


            spriteBatch.End();
            base.Draw(gameTime);
        }








        /// <summary>
        /// Score rows and the fader overlay appear only once the popup has finished sliding in, so
        /// the text never moves with the popup.
        /// </summary>
        private void drawCompare()
        {


            drawPopup();

            if (popupMode == PopupMode.waitInput)
            {
                if (Guide.IsTrialMode == false)
                {
                    drawScoresList();                 
                    spriteBatch.Draw(popupTextureCompareFader, viewRect, Color.White);
                }
                else if (Guide.IsTrialMode == true)
                {
                    drawScoresListTrial();
                    spriteBatch.Draw(popupTextureCompareFaderTrial, viewRect, Color.White);
                }
            }


        }

        /// <summary>
        /// Draws the shared popup while it slides or waits, with the alpha updatePopup computed.
        /// </summary>
        private void drawPopup()
        {
            if (popupMode == PopupMode.popUp || popupMode == PopupMode.popDown || popupMode == PopupMode.waitInput)
            {
                ColorPopup = new Color(1f, 1f, 1f, popupAlphaFloat);
                spriteBatch.Draw(popupTexture, popupRect, ColorPopup);
            }
        }


        /// <summary>
        /// Draws the binary rows and the popup, then either the pulsing in-progress overlay or the
        /// result text centred on x = 392.
        /// </summary>
        private void drawTest()
        {

            drawTestingEffect();
            drawPopup();


            switch (stateTest)
            {

                case TestState.dTestingInProgress:

                    // Pulse: alpha rises 0.02 per draw until past 2, about 100 draws of which the
                    // second half is fully opaque, then restarts from 1 and falls 0.1 per draw to
                    // 0 in about 10 draws.
                    if (stateTestingInProgressFader == FadeMode.fadeIn)
                    {
                        testingProgressFloat = testingProgressFloat + 0.02f;
                        if (testingProgressFloat > 2)
                        {
                            testingProgressFloat = 1.0f;
                            stateTestingInProgressFader = FadeMode.fadeOut;
                        }
                    }

                    if (stateTestingInProgressFader == FadeMode.fadeOut)
                    {
                        testingProgressFloat = testingProgressFloat - 0.1f;
                        if (testingProgressFloat < 0.0f)
                        {
                            testingProgressFloat = 0.0f;
                            stateTestingInProgressFader = FadeMode.fadeIn;
                        }
                    }

                    ColorTestingEffectProgress = new Color(1f, 1f, 1f, testingProgressFloat);
                    spriteBatch.Draw(testingInProgressTexture, viewRect, ColorTestingEffectProgress);

                    break;

                case TestState.fResults:
                    if (Guide.IsTrialMode == true)
                    {
                        // Centres the text on x = 392 by subtracting half its measured width.
                        vectorTestResult = new Vector2(392 - fontResultsTrial.MeasureString(scoreCurrentString).X / 2, 336);

                        if (popupMode == PopupMode.waitInput)
                        {
                            spriteBatch.DrawString(fontResultsTrial, scoreCurrentString, vectorTestResult, Color.CornflowerBlue);
                        }
                    }

                    if (Guide.IsTrialMode == false)
                    {
                        vectorTestResult = new Vector2(392 - fontResults.MeasureString(scoreCurrentString).X / 2, 336);

                        if (popupMode == PopupMode.waitInput)
                        {
                            spriteBatch.DrawString(fontResults, scoreCurrentString, vectorTestResult, Color.CornflowerBlue);
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Builds 32 strings of 64 random 0/1 digits and 32 row positions at y = 130 + 31 × i, then
        /// picks the first visible set; only the first 14 positions, y from 130 to 533, are drawn.
        /// </summary>
        private void makeTestingEffectDataSet()
        {
            listTestingEffectStrings.Clear();
            listTestingEffectVectors.Clear();

            for (int i = 0; i < 32; i++)
            {

                tempStringMakeTestingEffect = "";

                for (int j = 0; j < 64; j++)
                {
                    tempStringMakeTestingEffect = tempStringMakeTestingEffect + MyRandom.Next(2);
                }

                listTestingEffectStrings.Add(tempStringMakeTestingEffect);

                tempVectorMakeTestingEffect = new Vector2(0, 130 + (i * 31));
                listTestingEffectVectors.Add(tempVectorMakeTestingEffect);
            }


            perturbTestingEffectData();
        }

        /// <summary>
        /// Chooses 14 rows from the 32 at random, repeats allowed, into a new list that replaces
        /// the drawn one.
        /// </summary>
        private void perturbTestingEffectData()
        {

            tempListPerturb = new List<string>();
            tempStringPerturb = "";

            for (int i = 0; i < 14; i++)
            {
                tempStringPerturb = listTestingEffectStrings[MyRandom.Next(32)];
                tempListPerturb.Add(tempStringPerturb);
            }

            listTestingEffectStringsToDraw = tempListPerturb;
        }

        /// <summary>
        /// Draws the 14 rows and reshuffles them every draw while a test runs and every other draw
        /// otherwise: with threshold 2 the counter goes 0, 1, 2, and at 2 it reshuffles, returns to
        /// 0 and is incremented to 1.
        /// </summary>
        private void drawTestingEffect()
        {
            if (stateTest == TestState.dTestingInProgress)
            {
                testingEffectThreshold = 0;
            }
            else
            {
                testingEffectThreshold = 2;
            }

            drawEffectString = "";
            for (int i = 0; i < 14; i++)
            {
                drawEffectString = listTestingEffectStringsToDraw[i];
                drawEffectVector = listTestingEffectVectors[i];
                spriteBatch.DrawString(fontDataEffect, drawEffectString, drawEffectVector, ColorTestingEffect);
            }

            if (testingEffectIndex >= testingEffectThreshold)
            {
                perturbTestingEffectData();
                testingEffectIndex = 0;
            }

            testingEffectIndex++;
        }

        /// <summary>
        /// Draws the current frame full-screen, then the glow frame with alpha and jitter scaled by
        /// speed / 15. At the resting speed 0.5 the alpha is about 0.033, under the 0.05 cutoff, so
        /// no glow appears; at speed 14 the alpha is about 0.93 and the jitter reaches 8 pixels (9
        /// × 14 / 15 = 8.4, truncated).
        /// </summary>
        private void drawDataAnim()
        {

            animAlphaFloat = animIndexSpeed / 15;

            dataXOffset = MyRandom.Next(10);
            dataXOffsetFloat = dataXOffset * (animIndexSpeed / 15);
            dataXOffset = (int)dataXOffsetFloat;
            dataRect = viewRect;
            dataRect.X = dataRect.X + dataXOffset;

            spriteBatch.Draw(animDataTexture, viewRect, Color.White);

            if (animAlphaFloat > 0.05f)
            {

                ColorAlpha = new Color(1f, 1f, 1f, animAlphaFloat);
                spriteBatch.Draw(animDataGlowTexture, dataRect, ColorAlpha);
            }
        }

        /// <summary>
        /// Debug overlay of state names, scores, session details and traffic. Traffic figures hold
        /// their peak: while the hold counter runs, a higher rate replaces the shown one and
        /// restarts a 180-draw hold, and once it has run out any nonzero rate is shown.
        /// </summary>
        private void drawStateDebug()
        {
            if (stateDebugOutput == StateDebugOutput.debugOn)
            {
                int testCount = -1;

                if (networkSession != null)
                {
                    if (debugNetworkTrafficDelay <= 0)
                    {
                        if (networkSession.BytesPerSecondReceived > 0)
                        {
                            debugNetworkTrafficR = networkSession.BytesPerSecondReceived;
                        }
                        if (networkSession.BytesPerSecondSent > 0)
                        {
                            debugNetworkTrafficS = networkSession.BytesPerSecondSent;
                        }
                    }
                    else
                    {
                        if (networkSession.BytesPerSecondReceived > debugNetworkTrafficR)
                        {
                            debugNetworkTrafficR = networkSession.BytesPerSecondReceived;
                            debugNetworkTrafficDelay = 30 * 6;
                        }
                        if (networkSession.BytesPerSecondSent > debugNetworkTrafficS)
                        {
                            debugNetworkTrafficS = networkSession.BytesPerSecondSent;
                            debugNetworkTrafficDelay = 30 * 6;
                        }
                        debugNetworkTrafficDelay--;
                    }
                }

                if (networkSession != null)
                {
                    testCount = networkSession.AllGamers.Count;
                }

                string stateAppString = stateApp.ToString() + " :: [storage " + stateStorage.ToString()
                    + "] :: [menu " + stateMenu.ToString()
                    + "] :: [test " + stateTest.ToString()
                    + "] :: [compare " + stateCompare.ToString()
                    + "] :: [results " + stateResults.ToString() + "]";

                string netstringScore = "score " + scoreCurrent + " :: highscore " + scoreHigh;

                string stringHost = "na";
                string stringMe = "na";

                if (gamer != null)
                {
                    stringMe = gamer.Gamertag;
                }

                if (stateNetworking == NetworkingState.workingState)
                {
                    // The host is read only in workingState, when a session has been set up.
                    stringHost = networkSession.Host.Gamertag;
                }

                string netstringState = "networking :: [state " + stateNetworking + "] :: [players " + testCount + "] :: [me " + stringMe + "] :: [host " + stringHost + "]";

                Vector2 vectorA = new Vector2(100, 100);
                Vector2 vectorB = new Vector2(100, 150);
                Vector2 vectorC = new Vector2(100, 200);
                Vector2 vectorD = new Vector2(100, 250);

                Vector2 vectorDebug = new Vector2(100.0f, 450.0f);

                string spaceS = "";
                string spaceR = "";

                // Pads each traffic number with spaces to four characters; 37, for example, gets
                // two spaces.
                for (int i = 0; i < 4 - debugNetworkTrafficR.ToString().Length; i++)
                {
                    spaceR = spaceR + " ";
                }

                for (int i = 0; i < 4 - debugNetworkTrafficS.ToString().Length; i++)
                {
                    spaceS = spaceS + " ";
                }

                string netstringTraffic = "Network Traffic :: [Sending " + spaceS + debugNetworkTrafficS + " | Receiving " + spaceR + debugNetworkTrafficR + "]";

                string netstringTest = "NetworkingStringTest: [" + NetworkingStringTest + "]";


                spriteBatch.DrawString(fontScores, stateAppString, vectorA, Color.White);
                spriteBatch.DrawString(fontScores, netstringScore, vectorB, Color.White);
                spriteBatch.DrawString(fontScores, netstringState, vectorC, Color.Black);
                spriteBatch.DrawString(fontScores, netstringTest, vectorD, Color.Black);
                spriteBatch.DrawString(fontScores, netstringTraffic, vectorDebug, Color.Black);
            }
        }


        private void drawNoPower()
        {
            spriteBatch.Draw(backgroundTexture, viewRect, Color.White);
        }

        /// <summary>
        /// Draws the menu, then in the full version the brag hint and best score when one exists,
        /// then the trial or full artwork, and last the highlight image for the selected entry.
        /// </summary>
        private void drawMain()
        {
            spriteBatch.Draw(mainmenuTexture, viewRect, Color.White);

            if (Guide.IsTrialMode == false)
            {
                if (scoreHigh > 0)
                {
                    spriteBatch.Draw(mainmenuBragControl, viewRect, Color.White);
                    spriteBatch.DrawString(fontHighscore, scoreHighString, highscoreVector, highscoreColor);
                }
            }

            if (Guide.IsTrialMode)
            {
                spriteBatch.Draw(mainmenuLadyBotTrial, viewRect, Color.White);
            }

            if (Guide.IsTrialMode == false)
            {
                spriteBatch.Draw(mainmenuLadyBot, viewRect, Color.White);
            }

            switch (stateMenu)
            {
                case MainMenuSelectionState.ifA_compare:
                    spriteBatch.Draw(mainmenuRankingTexture, viewRect, Color.White);
                    break;

                case MainMenuSelectionState.ifA_about:
                    spriteBatch.Draw(mainmenuAboutTexture, viewRect, Color.White);
                    break;

                case MainMenuSelectionState.ifA_test:
                    spriteBatch.Draw(mainmenuTestTexture, viewRect, Color.White);
                    break;
            }

        }

        /// <summary>
        /// Start screen: binary rows, logo and a pulsing press-start image that uses the same 0.02
        /// rise to 2 and 0.1 fall as the test overlay.
        /// </summary>
        private void drawStart()
        {

            drawTestingEffect();

            if (startState == PressStartState.fadeInState)
            {
                pressStartAlpha = pressStartAlpha + 0.02f;
                if (pressStartAlpha > 2)
                {
                    pressStartAlpha = 1.0f;
                    startState = PressStartState.fadeOutState;
                }
            }

            if (startState == PressStartState.fadeOutState)
            {
                pressStartAlpha = pressStartAlpha - 0.1f;
                if (pressStartAlpha < 0.0f)
                {
                    pressStartAlpha = 0.0f;
                    startState = PressStartState.fadeInState;
                }
            }

            spriteBatch.Draw(mainmenuLogo, viewRect, Color.White);
            ColorPressStart = new Color(1f, 1f, 1f, pressStartAlpha);
            spriteBatch.Draw(mainmenuPressStart, viewRect, ColorPressStart);

        }

        private void drawUpsell()
        {

        }

        private void drawExit()
        {
            drawTestingEffect();
            drawPopup();

            if (Guide.IsTrialMode == true)
            {
            }

            if (Guide.IsTrialMode == false)
            {
            }
        }

        #region Storage

        /// <summary>
        /// Starts the device selector for the controlling player unless the Guide is showing or a
        /// call is already pending; in those cases the request is dropped and storageMode keeps its
        /// value.
        /// </summary>
        private void requestStorage(StorageRequestMode sm)
        {
            if (Guide.IsVisible == false)
            {
                if (StorageRequested == false)
                {
                    storageMode = sm;
                    StorageRequested = true;
                    storage_result = Guide.BeginShowStorageDeviceSelector(controllingPlayer, null, null);
                }
            }
        }

        /// <summary>
        /// Completes a finished selector call: with a connected device it runs the action
        /// storageMode asked for, otherwise it sets storageMode to educateUser so the storage flow
        /// can explain and retry. The pending flag is cleared either way.
        /// </summary>
        private void handleAnyPendingStorageRequests()
        {
            if (StorageRequested)
            {
                if (storage_result.IsCompleted)
                {
                    device = Guide.EndShowStorageDeviceSelector(storage_result);

                    if (device != null && device.IsConnected)
                    {
                        switch (storageMode)
                        {
                            case StorageRequestMode.nothing:
                                break;

                            case StorageRequestMode.loading:
                                loadGame();
                                break;

                            case StorageRequestMode.saving:
                                saveGameThreaded();
                                break;

                            // Loads before saving, so the saved file is read into memory before it
                            // is rewritten.
                            case StorageRequestMode.savingButFirstLetsLoad:
                                loadGame();
                                saveGameThreaded();
                                break;

                            case StorageRequestMode.startup:
                                loadGame();
                                break;
                        }
                    }
                    else
                    {
                        storageMode = StorageRequestMode.educateUser;
                    }
                    StorageRequested = false;
                }
            }
        }

        /// <summary>
        /// Calls saveGame directly on the calling thread.
        /// </summary>
        private void saveGameThreaded()
        {
            saveGame();
        }

        /// <summary>
        /// Reloads scores from a connected device, clearing the dictionary first; without a device
        /// it asks for one in loading mode. Nothing happens while storageHealth is unhealthy.
        /// </summary>
        private void loadGame()
        {
            if (storageHealth != StorageHealth.unhealthy)
            {
                if (device != null)
                {
                    if (device.IsConnected)
                    {
                        dictionaryHighscores.Clear();
                        DoLoadGame(device, ref scoreHigh, ref dictionaryHighscores);
                        return;
                    }
                }

                requestStorage(StorageRequestMode.loading);
            }
        }

        /// <summary>
        /// Deletes and rewrites the save file on a connected device; without one it requests a
        /// device, reading the file first if no load has got past its missing-file check yet.
        /// </summary>
        private void saveGame()
        {
            if (storageHealth != StorageHealth.unhealthy)
            {
                if (device != null)
                {
                    if (device.IsConnected)
                    {
                        DoDelete(device);
                        DoSaveGame(device, scoreHigh, dictionaryHighscores);
                        return;
                    }
                }

                if (bNeedToLoadDataBeforeSavingNew == true)
                {
                    requestStorage(StorageRequestMode.savingButFirstLetsLoad);
                }
                else
                {
                    requestStorage(StorageRequestMode.saving);
                }
            }
        }

        /// <summary>
        /// Removes the previous save. FileMode.OpenOrCreate in DoSaveGame does not truncate, so
        /// without this a shorter document would leave trailing bytes of the old one. Any failure
        /// sends the game to the error screen.
        /// </summary>
        private void DoDelete(StorageDevice device)
        {
            try
            {
                using (StorageContainer container = device.OpenContainer("sh_user"))
                {
                    string filename = Path.Combine(container.Path, "savegame01.sav");

                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }
                }
            }
            catch (Exception e)
            {
                stateApp = AppState.errorState;
            }
        }

        /// <summary>
        /// Save file layout. XmlSerializer cannot serialize a Dictionary, so entries are stored as
        /// two parallel lists in which a name and a score at the same index belong together.
        /// </summary>
        [Serializable]
        public struct SaveGameData
        {
            public int savedLocalHighscore;
            public List<int> savedListInts;
            public List<string> savedListStrings;
        }

        /// <summary>
        /// Flattens the dictionary into the parallel lists and writes them as XML to savegame01.sav
        /// in the sh_user container; an InvalidOperationException, which XmlSerializer throws when
        /// serialization fails, sends the game to the error screen.
        /// </summary>
        private void DoSaveGame(StorageDevice device, int highscore, Dictionary<string, Highscore> dictionary)
        {
            SaveGameData data = new SaveGameData();
            data.savedListStrings = new List<string>();
            data.savedListInts = new List<int>();
            data.savedLocalHighscore = highscore;

            tempStringForSaving = "";
            tempIntForSaving = 0;

            for (int i = 0; i < dictionary.Count; i++)
            {
                tempStringForSaving = dictionary.ElementAt(i).Value.getOwner();
                tempIntForSaving = dictionary.ElementAt(i).Value.getScore();

                data.savedListStrings.Add(tempStringForSaving);
                data.savedListInts.Add(tempIntForSaving);
            }

            try
            {
                using (StorageContainer container = device.OpenContainer("sh_user"))
                {
                    string filename = Path.Combine(container.Path, "savegame01.sav");

                    using (FileStream stream = File.Open(filename, FileMode.OpenOrCreate))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(SaveGameData));
                        serializer.Serialize(stream, data);
                    }
                }
            }
            catch (InvalidOperationException e)
            {
                stateApp = AppState.errorState;
            }
        }

        /// <summary>
        /// Reads savegame01.sav into refHighscore and refDictionary, which callers pass as
        /// scoreHigh and dictionaryHighscores. No file resets both scores to -1; a read failure
        /// with the device connected resets scores and empties the dictionary; a failure with the
        /// device gone goes to the error screen; success restores the best and rebuilds the
        /// dictionary. Setting loadCompleted lets the storage flow reach the menu.
        /// </summary>
        private void DoLoadGame(StorageDevice device, ref int refHighscore, ref Dictionary<string, Highscore> refDictionary)
        {
            SaveGameData data = new SaveGameData();
            bool Success = true;

            try
            {
                using (StorageContainer container = device.OpenContainer("sh_user"))
                {
                    string filename = Path.Combine(container.Path, "savegame01.sav");

                    if (!File.Exists(filename))
                    {
                        scoreHigh = -1;
                        scoreCurrent = -1;
                        storageMode = StorageRequestMode.loadCompleted;
                        return;
                    }

                    using (FileStream stream = File.Open(filename, FileMode.OpenOrCreate, FileAccess.Read))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(SaveGameData));
                        data = ((SaveGameData)(serializer.Deserialize(stream)));
                    }
                }
            }
            catch (Exception e)
            {
                Success = false;
            }

            // Cleared after any attempt that got past the missing-file check, so later saves no
            // longer read the file first.
            bNeedToLoadDataBeforeSavingNew = false;

            if (Success == false && device != null && device.IsConnected == true)
            {
                refHighscore = -1;
                refDictionary = new Dictionary<string, Highscore>();
                storageMode = StorageRequestMode.loadCompleted;
                return;
            }

            if (Success == false && device == null || Success == false && device.IsConnected == false)
            {
                stateApp = AppState.errorState;
                storageMode = StorageRequestMode.nothing;
                return;
            }

            if (Success == true)
            {

                refHighscore = data.savedLocalHighscore;

                // Lists of unequal length give an empty dictionary instead of mismatched name and
                // score pairs.
                if (data.savedListInts.Count == data.savedListStrings.Count)
                {
                    string tempString = "";
                    int tempInt = 0;
                    for (int i = 0; i < data.savedListStrings.Count; i++)
                    {
                        tempString = data.savedListStrings[i];
                        tempInt = data.savedListInts[i];

                        Highscore loadedHighscore = new Highscore(tempString, tempInt);
                        refDictionary.Add(tempString, loadedHighscore);
                    }
                }
                else
                {
                    refDictionary = new Dictionary<string, Highscore>();
                }

                // Adds the current gamer's best to the reloaded dictionary, so the local entry
                // exists even if the file lacked it.
                scoreMakeLocalHighscore();
                updateScoreStrings();
                storageMode = StorageRequestMode.loadCompleted;
            }
        }
        #endregion

        #region Testing

        /// <summary>
        /// Runs on testDataSetupThread: writes the payload, then sets stateTest to cBeginLoad,
        /// which the next Update picks up to start the timed loads.
        /// </summary>
        public void testThreadedSave()
        {
            if (testingContainer != null)
            {
                if (testingContainer.IsDisposed == false)
                {
                    testingContainer.Dispose();
                }
            }

            testSave();
            stateTest = TestState.cBeginLoad;
        }

        /// <summary>
        /// Runs on testDataThread: reads the payload three times, matching the division by 3 in
        /// updateTest, then sets eEndTesting so Update computes the score.
        /// </summary>
        public void testThreadedLoad()
        {
            if (testingContainer != null)
            {
                if (testingContainer.IsDisposed == false)
                {
                    testingContainer.Dispose();
                }
            }

            testLoad();
            testLoad();
            testLoad();

            stateTest = TestState.eEndTesting;
        }

        /// <summary>
        /// Deletes the old data file before writing so OpenOrCreate starts from an empty file.
        /// </summary>
        private void testSave()
        {
            testDoDeleteData(device);
            testDoSaveData(device, testDataSample);
        }

        private void testLoad()
        {
            testDoLoadData(device, ref testDataLoaded);
        }

        /// <summary>
        /// Deletes data.sav in the sh_data container; a failure sends the game to the error screen,
        /// set from the worker thread.
        /// </summary>
        private void testDoDeleteData(StorageDevice device)
        {
            try
            {
                using (testingContainer = device.OpenContainer("sh_data"))
                {
                    string filename = Path.Combine(testingContainer.Path, "data.sav");

                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }
                }
            }
            catch (Exception e)
            {
                stateApp = AppState.errorState;
            }
        }

        /// <summary>
        /// Test file layout: the texture's packed pixels serialized as XML, one element per pixel.
        /// </summary>
        [Serializable]
        public struct TestData
        {
            public uint[] PixelData;
        }

        /// <summary>
        /// Writes the payload as XML to data.sav in the sh_data container; a failure sends the game
        /// to the error screen.
        /// </summary>
        private void testDoSaveData(StorageDevice device, uint[] pd)
        {
            TestData data = new TestData();
            data.PixelData = pd;

            try
            {
                using (StorageContainer container = device.OpenContainer("sh_data"))
                {
                    string filename = Path.Combine(container.Path, "data.sav");

                    using (FileStream stream = File.Open(filename, FileMode.OpenOrCreate))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(TestData));
                        serializer.Serialize(stream, data);
                    }
                }
            }
            catch (Exception e)
            {
                stateApp = AppState.errorState;
            }
        }

        public static void WriteExceptionInfo(Exception ex)
        {
        }

        /// <summary>
        /// Reads data.sav and replaces testDataLoaded with the deserialized array; a missing file
        /// returns without changing it, and any error sends the game to the error screen.
        /// </summary>
        private void testDoLoadData(StorageDevice device, ref uint[] pd)
        {
            TestData data = new TestData();

            try
            {
                using (testingContainer = device.OpenContainer("sh_data"))
                {
                    string filename = Path.Combine(testingContainer.Path, "data.sav");

                    if (!File.Exists(filename))
                        return;

                    using (FileStream stream = File.Open(filename, FileMode.OpenOrCreate, FileAccess.Read))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(TestData));
                        data = ((TestData)(serializer.Deserialize(stream)));
                    }
                }

                testDataLoaded = data.PixelData;
            }
            catch (Exception e)
            {
                stateApp = AppState.errorState;
            }
        }
        #endregion

        #region TempScores



        /// <summary>
        /// Debug helper: adds a random score from 0 to 999 under a random name of up to 15 letters
        /// drawn from A to J, keeping the lower score when the name already exists.
        /// </summary>
        private void scoresMakeNewScoreAndAdd()
        {
            string name = "";
            int score = MyRandom.Next(1000);

            int nameLength = MyRandom.Next(16);
            int randomLetter;

            for (int i = 0; i < nameLength; i++)
            {
                randomLetter = MyRandom.Next(10);
                switch (randomLetter)
                {
                    case 0:
                        name = name + "A";
                        break;

                    case 1:
                        name = name + "B";
                        break;

                    case 2:
                        name = name + "C";
                        break;

                    case 3:
                        name = name + "D";
                        break;

                    case 4:
                        name = name + "E";
                        break;

                    case 5:
                        name = name + "F";
                        break;

                    case 6:
                        name = name + "G";
                        break;

                    case 7:
                        name = name + "H";
                        break;

                    case 8:
                        name = name + "I";
                        break;

                    case 9:
                        name = name + "J";
                        break;

                    case 10:
                        name = name + "K";
                        break;
                }
            }

            var highscore = new Highscore(name, score);

            if (!dictionaryHighscores.ContainsKey(name))
            {
                dictionaryHighscores.Add(name, highscore);
            }
            else
            {
                Highscore existingHighscore;
                if (dictionaryHighscores.TryGetValue(name, out existingHighscore))
                {
                    int existingScore = existingHighscore.getScore();
                    if (score < existingScore)
                    {
                        dictionaryHighscores[name].setScore(score);
                    }
                }
            }
        }

        /// <summary>
        /// Merges another dictionary into dictionaryHighscores with the same keep-the-lower-score
        /// rule; incoming entries are copied into new Highscore objects rather than shared.
        /// </summary>
        private void scoresCombineDictionaries(Dictionary<string, Highscore> incomingDictionary)
        {
            for (int i = 0; i < incomingDictionary.Count; i++)
            {
                incomingNameCombine = incomingDictionary.ElementAt(i).Value.getOwner();
                incomingScoreCombine = incomingDictionary.ElementAt(i).Value.getScore();
                incomingHighscoreCombine = new Highscore(incomingNameCombine, incomingScoreCombine);

                if (!dictionaryHighscores.ContainsKey(incomingDictionary.ElementAt(i).Key))
                {
                    dictionaryHighscores.Add(incomingNameCombine, incomingHighscoreCombine);
                }
                else
                {
                    Highscore testCurrent;
                    if (dictionaryHighscores.TryGetValue(incomingNameCombine, out testCurrent))
                    {
                        int testCurrentScore = testCurrent.getScore();
                        if (incomingScoreCombine < testCurrentScore)
                        {
                            dictionaryHighscores[incomingNameCombine].setScore(incomingScoreCombine);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the dictionary values into listHighscores in the dictionary's enumeration order,
        /// which the rankings draw numbers from 1.
        /// </summary>
        private void scoresMakeDisplayList()
        {
            listHighscores.Clear();
            foreach (KeyValuePair<string, Highscore> entry in dictionaryHighscores)
            {
                listHighscores.Add(entry.Value);
            }
        }

        /// <summary>
        /// Orders the entries ascending by the Highscore values themselves, keeps the first 50, and
        /// rebuilds the dictionary from them in that order, replacing the field's instance.
        /// </summary>
        private void scoresTrimDictionary()
        {
            var sortedDict = from entry in dictionaryHighscores orderby entry.Value ascending select entry;
            dictionaryScoresTempTrim = new Dictionary<string, Highscore>();

            tempNameTrim = "";
            tempScoreTrim = 0;

            for (int i = 0; i < dictionaryHighscores.Count; i++)
            {
                if (i >= scoresMaxDictionarySize)
                {
                    break;
                }
                tempNameTrim = sortedDict.ElementAt(i).Value.getOwner();
                tempScoreTrim = sortedDict.ElementAt(i).Value.getScore();
                tempHighscoreTrim = new Highscore(tempNameTrim, tempScoreTrim);

                dictionaryScoresTempTrim.Add(tempNameTrim, tempHighscoreTrim);
            }

            dictionaryHighscores.Clear();
            dictionaryHighscores = dictionaryScoresTempTrim;
        }

        /// <summary>
        /// Adds a received score, or lowers the stored one when the incoming score is smaller; for
        /// a new name the incoming object itself is stored.
        /// </summary>
        private void scoresAddHighscoreToDictionary(Highscore someHighscore)
        {
            tempNameAddToDictionary = someHighscore.getOwner();
            tempScoreAddToDictionary = someHighscore.getScore();

            if (!dictionaryHighscores.ContainsKey(tempNameAddToDictionary))
            {
                dictionaryHighscores.Add(tempNameAddToDictionary, someHighscore);
            }
            else
            {
                if (dictionaryHighscores.TryGetValue(tempNameAddToDictionary, out tempHighscoreAddToDictionary))
                {
                    int tempDictionaryScoreAddToDictionary = tempHighscoreAddToDictionary.getScore();
                    if (tempScoreAddToDictionary < tempDictionaryScoreAddToDictionary)
                    {
                        dictionaryHighscores[tempNameAddToDictionary].setScore(tempScoreAddToDictionary);
                    }
                }
            }
        }

        /// <summary>
        /// Caches the controlling gamer's friend list when that gamer is signed in to Live,
        /// otherwise null; the trial rankings draw reads it.
        /// </summary>
        public void makeFriendsList()
        {
            gamer = Gamer.SignedInGamers[controllingPlayer];
            if (gamer != null)
            {
                if (gamer.IsSignedInToLive)
                {
                    friendsCollection = gamer.GetFriends();

                    return;
                }
            }

            friendsCollection = null;
        }



        /// <summary>
        /// Same keep-the-lower rule as scoresAddHighscoreToDictionary, used for the local player's
        /// best.
        /// </summary>
        private void scoresAddLocalToDictionary(Highscore myHighscore)
        {
            tempNameAddLocalToDictionary = myHighscore.getOwner();
            tempScoreAddLocalToDictionary = myHighscore.getScore();

            if (!dictionaryHighscores.ContainsKey(tempNameAddLocalToDictionary))
            {
                dictionaryHighscores.Add(tempNameAddLocalToDictionary, myHighscore);
            }
            else
            {
                if (dictionaryHighscores.TryGetValue(tempNameAddLocalToDictionary, out tempHighscoreAddLocalToDictionary))
                {

                    int tempDictionaryScoreAddLocalToDictionary = tempHighscoreAddLocalToDictionary.getScore();
                    if (tempScoreAddLocalToDictionary < tempDictionaryScoreAddLocalToDictionary)
                    {
                        dictionaryHighscores[tempNameAddLocalToDictionary].setScore(tempScoreAddLocalToDictionary);
                    }
                }
            }
        }


        /// <summary>
        /// Draw scores list
        /// </summary>
        private void drawScoresList()
        {
            // Draws up to 13 rows from listHighscoresDrawIndex, 25 pixels apart from y = 215.
            // Ranks 1 to 9 get two leading spaces to line up with two-digit ranks, e.g. '  1. ABC
            // 512ms'.
            stringDrawScoresList = "";
            intDrawScoresList = 0;

            s_iDrawScoresList = "";

            for (int i = listHighscoresDrawIndex; i < listHighscoresDrawIndex + listHighscoresDrawMax; i++)
            {
                spacerFirst = "";


                if (listHighscores.Count() > i && i >= 0)
                {

                    if (i < 9)
                    {
                        spacerFirst = "  ";
                    }

                    vectorDrawScoresList = new Vector2(180, 215 + 25 * (i - listHighscoresDrawIndex));

                    stringDrawScoresList = listHighscores[i].getOwner();
                    intDrawScoresList = listHighscores[i].getScore();


                    s_iDrawScoresList = spacerFirst + (i + 1) +  ". " + stringDrawScoresList + "  " + intDrawScoresList + "ms";
                  
                    spriteBatch.DrawString(fontScores, s_iDrawScoresList, vectorDrawScoresList, Color.CornflowerBlue);
                }

            }
        }


        /// <summary>
        /// Trial rankings: each friend's gamertag with a hidden score, then rows of fixed names
        /// after them until eight rows are shown; with three friends, five fixed names follow
        /// starting at y = 215 + 75.
        /// </summary>
        private void drawScoresListTrial()
        {
            stringDrawScoresListTrial = "";
            s_iDrawScoresListTrial = "";

            if (friendsCollection.Count < friendsMaxToDisplay)
            {
                friendsCapItOff = friendsMaxToDisplay - friendsCollection.Count;
            }

            for (int i = 0; i < friendsCollection.Count; i++)
            {

                if (i > friendsMaxToDisplay)
                {
                    break;
                }

                vectorDrawScoresListTrial = new Vector2(220, 215 + 25 * (i - listHighscoresDrawIndex));

                stringDrawScoresListTrial = friendsCollection[i].Gamertag;
                s_iDrawScoresListTrial = stringDrawScoresListTrial + "   ????ms";

                spriteBatch.DrawString(fontScores, s_iDrawScoresListTrial, vectorDrawScoresListTrial, Color.CornflowerBlue);
            }

            for (int i = 0; i < friendsCapItOff; i++)
            {
                // Fill rows start below the last friend row, 25 pixels apart, and take their name
                // from a fixed list by row index.
                vectorDrawScoresListTrial = new Vector2(220, 215 + (friendsCollection.Count * 25) + 25 * i);

                switch (i)
                {
                    case 0:
                        stringDrawScoresListTrial = "YayStuff";
                        break;

                    case 1:
                        stringDrawScoresListTrial = "NewbTron";
                        break;

                    case 2:
                        stringDrawScoresListTrial = "GangstaX23";
                        break;

                    case 3:
                        stringDrawScoresListTrial = "StraightUpLazy";
                        break;

                    case 4:
                        stringDrawScoresListTrial = "ZakAttack";
                        break;

                    case 5:
                        stringDrawScoresListTrial = "Slacker4LiFe";
                        break;

                    case 6:
                        stringDrawScoresListTrial = "Lazarus1075";
                        break;

                    case 7:
                        stringDrawScoresListTrial = "SuperBacon";
                        break;

                    case 8:
                        stringDrawScoresListTrial = "DigitalBullets";
                        break;

                    case 9:
                        stringDrawScoresListTrial = "Hamburglar";
                        break;

                    case 10:
                        stringDrawScoresListTrial = "SurlyPotato";
                        break;
                }

                s_iDrawScoresListTrial = stringDrawScoresListTrial + "   ????ms";

                spriteBatch.DrawString(fontScores, s_iDrawScoresListTrial, vectorDrawScoresListTrial, Color.CornflowerBlue);
            }
        }






        #endregion

        #region Application States

        /// <summary>
        /// States of the about screen, advanced one step per Update by updateAbout.
        /// </summary>
        enum AboutMode
        {
            defaultMode,
            popMode,
            inputMode,
            resetMode
        }


        /// <summary>
        /// Top-level screens that Update and Draw dispatch on.
        /// </summary>
        enum AppState
        {
            mainState,
            startState,
            exitState,
            upsellState,
            noPowerState,
            storageState,
            aboutState,
            compareState,
            testState,
            errorState
        }

        /// <summary>
        /// Selects which brag text sendBrag builds.
        /// </summary>
        enum BragMode
        {
            testResult,
            highScore,
            rankings
        }
        /// <summary>
        /// Rankings screen states; the trial and full paths split at defaultState.
        /// </summary>
        enum CompareState
        {
            defaultState,
            trialState,
            aGettingGlobalList,
            bGeneralLeadersDisplay,
            cFriendsLeadersDisplay
        }
        enum ErrorMode
        {
            defaultState, 
            tryingToGetDevice, 
            tryingToSaveData, 
            tryingToLoadData, 
            tryingToSaveDataButLostDevice, 
            tryingToLoadDataButLostDevice, 
            gamerSignInChangedOrLost,
            defaultMode,
            showMode,
            inputMode,
            endMode

        }
        /// <summary>
        /// Where the exit and no-power screens return to: normal means the main menu, while signin
        /// and storage mean the matching storage-flow popup or a restart from the start screen.
        /// </summary>
        enum ExitMode
        {
            normal,
            signin,
            storage,
            inviteresponder
        }
        /// <summary>
        /// Direction of the pulsing testing-in-progress overlay.
        /// </summary>
        enum FadeMode
        {
            fadeIn,
            fadeOut
        }
        /// <summary>
        /// The numeric values 0 to 2 of these entries are what the menu's ++, -- and
        /// normalizeMenuState work on, so their order is the menu order.
        /// </summary>
        enum MainMenuSelectionState
        {
            ifA_test,
            ifA_compare,
            ifA_about
        }
        enum MessageType
        {
            defaultType,
            EndGame,
            StartGame,
            sendTest,
            sendingHighscore,
            sendingHighscoresAll,
            RejoinLobby,
            RestartGame,
            UpdatePlayerPos,
            ExitApplication
        }
        /// <summary>
        /// Which asynchronous network step is in flight or was last completed; updateNetworking
        /// picks the End call from it.
        /// </summary>
        enum NetworkMode
        {
            defaultMode,
            startNetwork,
            findNetwork,
            createNetwork,
            joinNetwork,
            leaveNetwork,
            workingNetwork,
            idle,
            restingNetwork
        }
        /// <summary>
        /// Phases of the networking cycle run by updateNetworking.
        /// </summary>
        enum NetworkingState
        {
            defaultState,
            verifyCredentials,
            setupState,
            workingState,
            idleState,
            restingState

        }
        /// <summary>
        /// Popup tween stages run by updatePopup: setup, popUp and popDown advance on their own,
        /// while waitInput and finishedMode hold until popupEnd or popupStart.
        /// </summary>
        enum PopupMode
        {
            defaultIdle,
            setup,
            popUp,
            popDown,
            waitInput,
            finishedMode
        }
        /// <summary>
        /// Direction of the pulsing press-start image on the start screen.
        /// </summary>
        enum PressStartState
        {
            fadeInState,
            fadeOutState
        }
        enum ResultState
        {
            defaultState,
            newScore,
            newHighscore,
            bState,
            cState
        }
        enum StateDebugOutput
        {
            debugOn,
            debugOff
        }
        enum StorageHealth
        {
            none,
            needDevice,
            healthy,
            exceptionFound,
            unhealthy,
            exceptionDuringTests

        }
        /// <summary>
        /// What a completed selector call should do next, plus the results loadCompleted and
        /// educateUser that the storage flow waits for.
        /// </summary>
        enum StorageRequestMode
        {      
            nothing,
            saving,
            loading,
            startup,
            savingButFirstLetsLoad,
            loadCompleted,
            saveCompleted,
            educateUser
        }
        /// <summary>
        /// Steps of the sign-in and storage flow in updateStorage.
        /// </summary>
        enum StorageState
        {
            defaultState,
            aGetSignIn,
            bSignInWait,
            cGetStorage,
            dStorageWait,
            eEducation,
            fState,
            gState,
            hState
        }
        /// <summary>
        /// Test steps in order: bTestBeginSave and cBeginLoad last one Update each,
        /// dTestingInProgress holds while a worker runs, and the workers themselves write
        /// cBeginLoad and eEndTesting.
        /// </summary>
        enum TestState
        {
            defaultState,
            aInstructions,
            bTestBeginSave,
            cBeginLoad,
            dTestingInProgress,
            eEndTesting,
            fResults
        }
        #endregion

    }
}
