/*
 * Holds an owner name and an integer score, and orders these records by score alone so that lists
 * of them can be sorted.
 */
using System;

namespace StorageHero
{
    class Highscore : IComparable {
        private string hsOwner;
        private int hsScore;
        private DateTime hsDate;
        private bool isHacker;

        public Highscore(string owner, int highscore) {
            this.hsOwner = owner;
            this.hsScore = highscore;
        }
        
        public string getOwner() {
            return this.hsOwner;
        }
        public int getScore() {
            return this.hsScore;
        }

        public void setScore(int score) {
            this.hsScore = score;
        }

        public void setOwner(String owner) {
            this.hsOwner = owner;
        }

        /// <summary>
        /// Compares scores only, in ascending order: 50 against 80 gives a negative result, so a
        /// sort puts lower scores first. An argument that isn't a Highscore throws
        /// InvalidCastException.
        /// </summary>
        public int CompareTo(Object other) {
            Highscore c = (Highscore)other;
            return this.hsScore.CompareTo(c.hsScore);
        }
    }
}
