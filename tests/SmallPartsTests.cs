/*
 * Checks that RandomUnique never returns the same number twice in a row within an inclusive range,
 * and that BananaButt.poop answers 42 for 41.
 */
using System.Linq;
using Xunit;
using TALBEREL;
using BANANAANANA;

namespace Tests
{
    public class SmallPartsTests
    {
        [Fact]
        public void RandomUniqueNeverRepeatsTheLastNumber()
        {
            var random = new RandomUnique();
            int last = random.GetRandomUniqueNumber(0, 10);
            for (int i = 0; i < 50; i++)
            {
                int next = random.GetRandomUniqueNumber(0, 10);
                // InRange is inclusive, so 10 is a valid result.
                Assert.InRange(next, 0, 10);
                Assert.NotEqual(last, next);
                last = next;
            }
            // With min equal to max, the single value comes back.
            Assert.Equal(5, random.GetRandomUniqueNumber(5, 5));
            // The highest value is one to choose from, so two adjacent values take turns.
            Assert.Contains(4, Enumerable.Range(0, 10).Select(i => random.GetRandomUniqueNumber(3, 4)));
        }

        [Fact]
        public void BananaButtPoopsOneMore()
        {
            // using disposes the instance after the one call.
            using (var banana = new BananaButt(0))
                Assert.Equal(42, banana.poop(41));
        }
    }
}
