// Waits up to 30 seconds for done() to hold.
module.exports = async function waitFor(done, what) {
  for (let i = 0; i < 120 && !done(); i++) await new Promise((r) => setTimeout(r, 250));
  if (!done()) throw new Error('timed out waiting for ' + what);
};
