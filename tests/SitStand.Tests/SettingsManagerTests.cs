/*
 * Checks SettingsManager on an empty data folder: the first-run defaults, saving and reloading
 * into a new instance, and the range the goal setters accept.
 */
using System;
using Xunit;

namespace SitStand.Tests
{
    public class SettingsManagerTests
    {
        private static SettingsManager NewSettingsManager()
        {
            TestFolder.Reset();
            // A DataManager is built before the settings are read, as TestProgram does.
            new DataManager();
            return new SettingsManager(new NullLogger());
        }

        [Fact]
        public void FirstRunHasDefaultsAndIsNotConfigured()
        {
            var settings = NewSettingsManager();
            // Nothing is saved yet, so the manager is not configured and every value is its
            // default; memory position 1 starts at -1.
            Assert.False(settings.IsConfigured());
            Assert.Equal(SettingsManager.DefaultWeightInKg, settings.WeightInKg);
            Assert.Equal(20, settings.GoalTime);
            Assert.Equal(150, settings.GoalCalories);
            Assert.Equal(1, settings.StandUps);
            Assert.Equal(5, settings.IdleMinutes);
            Assert.Equal(-1, settings.TableMemoryPosition1);
            Assert.Equal(ActivityMode.None, settings.ActivityMode);
            Assert.Null(settings.BluetoothDevice);
            Assert.False(settings.HasAcceptedTerms);
        }

        [Fact]
        public void SavedSettingsAreLoadedBack()
        {
            var settings = NewSettingsManager();
            bool changed = false;
            // The event must have fired by the time Save returns.
            settings.SettingsChangedEvent += () => changed = true;
            settings.WeightInKg = 70;
            settings.GoalTime = 30;
            settings.ActivityMode = ActivityMode.Time;
            settings.TableMemoryPosition2 = 400;
            settings.BluetoothDevice = new DeviceDesc { name = "Desk", deviceId = "c8fd19aabbcc" };
            settings.HasAcceptedTerms = true;
            settings.Save();
            Assert.True(changed);
            // Saving makes the settings count as configured.
            Assert.True(settings.IsConfigured());

            // A second manager reads what Save stored, so each value below proves it was kept.
            var loaded = new SettingsManager(new NullLogger());
            Assert.True(loaded.IsConfigured());
            Assert.Equal(70, loaded.WeightInKg);
            Assert.Equal(30, loaded.GoalTime);
            Assert.Equal(ActivityMode.Time, loaded.ActivityMode);
            Assert.Equal(400, loaded.TableMemoryPosition2);
            Assert.Equal("c8fd19aabbcc", loaded.BluetoothDevice.deviceId);
            Assert.True(loaded.HasAcceptedTerms);
        }

        [Fact]
        public void GoalsOutOfRangeAreRefused()
        {
            var settings = NewSettingsManager();
            // GoalTime accepts 60 but refuses 61 and -1; GoalCalories refuses negatives.
            Assert.Throws<ArgumentException>(() => settings.GoalTime = 61);
            Assert.Throws<ArgumentException>(() => settings.GoalTime = -1);
            Assert.Throws<ArgumentException>(() => settings.GoalCalories = -1);
            settings.GoalTime = 60;
            Assert.Equal(60, settings.GoalTime);
        }
    }
}
