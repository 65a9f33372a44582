using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TalteRex.App.Courses.Models;

namespace TalteRex.App.Courses.Helpers
{
    // The structure slide writes its sections in time order but does not say which slides
    // belong to which - not every deck prints "(Slides 4-7)" on it. With no ranges, the
    // slides are matched to the sections by their titles: a section's words are weighed by how
    // rare they are across the deck's slide titles, the deck is cut into one unbroken
    // range per section, and the cut that best explains the whole deck wins.
    //
    // What the match cannot read, it does not guess: when too few sections find their own
    // words on the slides of their range, the answer is refused.
    public static class SlideTitleGrouping
    {
        // A section counts as anchored when one of its slides carries this share of the
        // section's own words.
        private const double AnchorScore = 0.3333333333333333d;

        /// <summary>
        /// Matches the deck's slides to its time blocks by title and writes each block's SlideFrom
        /// and SlideTo; returns false and leaves the blocks untouched when there are no blocks,
        /// fewer slides than blocks, or a cut that is not confident. The note is set only on
        /// success.
        /// </summary>
        public static bool TryApply(CpdDeck deck, out string? note)
        {
            note = null;
            int blocks = deck.TimeBlocks.Count;
            int slides = deck.Slides.Count;
            // With fewer slides than sections, some section would get an empty range, and the
            // alignment needs at least one slide per section.
            if (blocks == 0 || slides < blocks) return false;

            var blockWords = deck.TimeBlocks.Select(block => Tokenize(block.Name)).ToList();
            var slideWords = deck.Slides.Select(slide => Tokenize(slide.Title)).ToList();

            var matched = new double[blocks][];
            var share = new double[blocks][];
            for (int block = 0; block < blocks; block++)
            {
                matched[block] = new double[slides];
                share[block] = new double[slides];
                // Weights are worked out per section, so the same word may weigh the same for
                // every section, but each section's total differs with how many words it has.
                var weights = Weigh(blockWords[block], slideWords);
                double total = weights.Sum();
                for (int slide = 0; slide < slides; slide++)
                {
                    double found = Matched(blockWords[block], weights, slideWords[slide]);
                    matched[block][slide] = found;
                    // Share is the part of the section's own weighted words a slide carries, 0 to
                    // 1. A section whose words were all filtered out has total 0 and never
                    // anchors.
                    share[block][slide] = total > 0 ? found / total : 0;
                }
            }

            var starts = BestAlignment(matched, blocks, slides);
            if (!IsConfident(share, starts, blocks, slides)) return false;

            for (int block = 0; block < blocks; block++)
            {
                int from = starts[block];
                // A range runs up to the slide before the next section's start; the last section
                // takes every remaining slide.
                int to = block + 1 < blocks ? starts[block + 1] - 1 : slides - 1;
                // Slide numbers are copied from the slides themselves rather than from list
                // positions, so gaps in the deck's numbering carry through.
                deck.TimeBlocks[block].SlideFrom = deck.Slides[from].Number;
                deck.TimeBlocks[block].SlideTo = deck.Slides[to].Number;
            }

            note = "The structure slide gave no slide ranges, so the slides were matched to the sections by their titles. No AI was used and no credit was spent - check that each lesson landed in the right section, or write \"(Slides n-m)\" on the structure slide to say so exactly.";
            return true;
        }

        // Every way to cut the deck into one unbroken range per section, in order, scored by
        // the slides each range explains; on a tie the later cut is kept.
        private static int[] BestAlignment(double[][] scores, int blocks, int slides)
        {
            // Prefix sums: cumulative[b][k] is what section b scores on the first k slides, so any
            // range's score is one subtraction.
            var cumulative = new double[blocks][];
            for (int block = 0; block < blocks; block++)
            {
                cumulative[block] = new double[slides + 1];
                for (int slide = 0; slide < slides; slide++)
                    cumulative[block][slide + 1] = cumulative[block][slide] + scores[block][slide];
            }

            var best = new double[blocks][];
            var beforeBest = new int[blocks][];
            for (int block = 0; block < blocks; block++)
            {
                best[block] = new double[slides + 1];
                beforeBest[block] = new int[slides + 1];
                // Negative infinity marks a cut that cannot happen, so it never wins a comparison.
                for (int last = 0; last <= slides; last++) best[block][last] = double.NegativeInfinity;
            }

            for (int slide = 1; slide <= slides; slide++)
            {
                // best[b][last] is the top score for sections 0..b covering slides 0..last-1; the
                // first section always starts at slide 0.
                best[0][slide] = cumulative[0][slide];
                beforeBest[0][slide] = 0;
            }

            for (int block = 1; block < blocks; block++)
            {
                // Section b needs at least b+1 slides before its end, and every earlier section
                // needs one of its own, so before starts at b.
                for (int last = block + 1; last <= slides; last++)
                {
                    for (int before = block; before < last; before++)
                    {
                        double explained = best[block - 1][before] + cumulative[block][last] - cumulative[block][before];
                        // Using >= rather than > keeps the later split point on ties, which gives
                        // the earlier sections the longer ranges.
                        if (explained >= best[block][last])
                        {
                            best[block][last] = explained;
                            beforeBest[block][last] = before;
                        }
                    }
                }
            }

            var starts = new int[blocks];
            int end = slides;
            // Walks back from the full deck: each section's start is the end of the section before
            // it.
            for (int block = blocks - 1; block >= 0; block--)
            {
                int start = block == 0 ? 0 : beforeBest[block][end];
                starts[block] = start;
                end = start;
            }
            return starts;
        }

        // A cut is trusted only when at least two thirds of the sections have a slide in
        // their own range that carries enough of their words.
        private static bool IsConfident(double[][] shares, int[] starts, int blocks, int slides)
        {
            // A single section holds the whole deck whatever its titles, so there is no cut to
            // doubt.
            if (blocks == 1) return true;

            int anchored = 0;
            for (int block = 0; block < blocks; block++)
            {
                int from = starts[block];
                int to = block + 1 < blocks ? starts[block + 1] - 1 : slides - 1;
                for (int slide = from; slide <= to; slide++)
                {
                    if (shares[block][slide] >= AnchorScore)
                    {
                        anchored++;
                        break;
                    }
                }
            }
            // Integer form of anchored/blocks >= 2/3. With 3 sections 2 must anchor; with 4, 3
            // must (8 >= 8 needs anchored*3 >= 8).
            return anchored * 3 >= blocks * 2;
        }

        // A word's weight falls with how many slides carry it: a word few slides carry is
        // worth more than one common to the whole deck.
        private static List<double> Weigh(List<string> blockWords, List<List<string>> slideWords)
        {
            var weights = new List<double>(blockWords.Count);
            foreach (string word in blockWords)
            {
                int carriedBy = slideWords.Count(title => title.Any(other => IsSameWord(word, other)));
                // 1/log2(2+n): a word on no slide weighs 1, a word on 2 slides weighs 0.5, a word
                // on 14 slides weighs 0.25. It never reaches zero, and the +2 keeps the log above
                // zero.
                weights.Add(1 / Math.Log2(2 + carriedBy));
            }
            return weights;
        }

        private static double Matched(List<string> blockWords, List<double> weights, List<string> slideWords)
        {
            if (blockWords.Count == 0 || slideWords.Count == 0) return 0;

            double total = 0;
            for (int word = 0; word < blockWords.Count; word++)
            {
                // Each section word counts once per slide, however often it appears in the title.
                if (slideWords.Any(other => IsSameWord(blockWords[word], other)))
                    total += weights[word];
            }
            return total;
        }

        // Equal outright, or sharing a five-letter stem - "lascar" with "lascars",
        // "engage" with "engagement", "fraud" with "frauds", "trade" with "trading".
        private static bool IsSameWord(string left, string right)
        {
            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase)) return true;
            // Words shorter than five letters must match in full, so short words like "risk" and
            // "rise" stay apart.
            return left.Length >= 5 && right.Length >= 5
                && string.Equals(left[..5], right[..5], StringComparison.OrdinalIgnoreCase);
        }

        // The words a match is read from: what the deck is about, with short words, punctuation
        // and the words every title carries on its own ("and", "the") left out of the count.
        private static List<string> Tokenize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new List<string>();

            return Word.Matches(text)
                .Select(match => match.Value)
                .Where(word => word.Length >= 3 && !Ignored.Contains(word))
                .Select(word => word.ToLowerInvariant())
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        // Words a deck repeats without saying what it is about: the connectors, and what a
        // CPD slide writes around every section of its own.
        private static readonly HashSet<string> Ignored = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "and", "the", "for", "with", "from", "into", "its", "their", "our", "your", "are", "was", "were",
            "that", "this", "these", "those", "part", "section", "vs", "versus", "how", "what", "why", "when",
            "who", "which", "using", "use", "about", "over", "under", "between", "within", "onto", "off", "out", "per"
        };

        /// <summary>
        /// ASCII letters and digits only; an accented letter breaks a word in two.
        /// </summary>
        private static readonly Regex Word = new Regex(@"[A-Za-z0-9]+", RegexOptions.Compiled);
    }
}
